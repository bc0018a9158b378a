/*
 * Draws burning ground around every player whose network object carries an unexpired radius and
 * end time. The owning client writes both values through Publish. On every client, Driver calls
 * Tick each LateUpdate; Tick reads those values from each player's ZDO, builds or reuses a Rig of
 * cloned particle systems plus a point light, sizes it to the radius and fades its emission in and
 * out. Look finds the fire sources once and caches them in static fields that all rigs share. Rigs
 * that a tick does not confirm are cleared, deactivated and pushed onto a pool for reuse.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Горящая земля: пока отметка на игроке не истекла, земля под ним горит. Огонь берётся из частиц движка –
    /// у костра, жаровни или эффекта горения. Отметку ставит владелец игрока в его ZDO. Огонь рисует каждый
    /// клиент у себя, потому что частицы ZNetView не синхронизирует. Все клоны берутся из одного источника,
    /// а общий материал не меняется.
    /// </summary>
    public static class RetortFx
    {
        /// <summary>
        /// The keys are hashed with GetStableHashCode so that every client derives the same integer
        /// key; both values are stored as floats.
        /// </summary>
        static readonly int RadiusKey = "pt.retort.r".GetStableHashCode();
        static readonly int UntilKey = "pt.retort.u".GetStableHashCode();
        static readonly Color Glow = new Color(1f, 0.52f, 0.18f);

        /// <summary>
        /// Seconds for alpha to travel the full 0 to 1 range upward or downward. FadeOut is also
        /// the window before expiry in which the target alpha shrinks: with 0.2 s left the target
        /// is 0.2 / 0.45 ≈ 0.44.
        /// </summary>
        const float FadeIn = 0.25f;
        const float FadeOut = 0.45f;

        /// <summary>
        /// Each rig builds this many clones of each kind up front. Size only activates a prefix of
        /// each array, so these are the upper bounds for RingOn, InnerOn and EmbersOn.
        /// </summary>
        const int RingMax = 40;
        const int InnerMax = 8;
        const int EmberMax = 8;
        const float FlameSize = 1.7f;
        const float InnerSize = 1.35f;
        /// <summary>
        /// FlameStep is the intended arc length between neighbouring ring flames. Lift is the local
        /// height of every clone above the rig root.
        /// </summary>
        const float FlameStep = 0.75f;
        const float Lift = 0.22f;

        /// <summary>
        /// These are the particles-per-second caps for one clone at full alpha. Clone also derives
        /// maxParticles from them, so 7 gives 14.
        /// </summary>
        const float RingRate = 7f;
        const float InnerRate = 5f;
        const float EmberRate = 6f;

        /// <summary>
        /// Rigs are keyed by Player instance ID. The gone list is a scratch buffer, so entries are
        /// removed after the dictionary has been iterated rather than during the loop.
        /// </summary>
        static readonly Dictionary<int, Rig> rigs = new Dictionary<int, Rig>();
        static readonly Stack<Rig> pool = new Stack<Rig>();
        static readonly List<int> gone = new List<int>();

        static Material flame;
        static Material ember;
        static ParticleSystem flameSrc;
        static ParticleSystem emberSrc;
        /// <summary>
        /// Look sets this flag before searching, so the search runs only once even when it finds
        /// nothing.
        /// </summary>
        static bool looked;

        /// <summary>
        /// Pick appends trace text here and Look resets it, so it holds the result of the last
        /// search.
        /// </summary>
        public static string Probe = "";

        /// <summary>Публикует отметку на игроке с устройства его владельца.</summary>
        public static void Publish(Player me, float radius, float seconds)
        {
            // Only the owner of the player's view gets a ZDO here; on any other client, or with an
            // invalid view, the call does nothing.
            var z = me != null && me.m_nview != null && me.m_nview.IsValid() && me.m_nview.IsOwner() ? me.m_nview.GetZDO() : null;
            if (z == null || ZNet.instance == null) return;
            z.Set(RadiusKey, radius);
            // The end time is stored as an absolute network time cast to float, so every client
            // compares it with its own GetTimeSeconds.
            z.Set(UntilKey, (float)(ZNet.instance.GetTimeSeconds() + seconds));
            Driver.Ensure();
        }

        /// <summary>Нашлись ли материалы огня – для диагностики.</summary>
        public static bool HasMaterials { get { Look(); return flame != null; } }
        public static string Materials { get { Look(); return (flame != null ? flame.name : "-") + " / " + (ember != null ? ember.name : "-") + "  [" + Probe + "]"; } }

        /// <summary>
        /// These are fractions of the radius for the inner flames. The index wraps modulo 8, and
        /// with InnerMax at 8 each entry is used at most once.
        /// </summary>
        static readonly float[] innerAt = { 0.35f, 0.7f, 0.5f, 0.25f, 0.6f, 0.45f, 0.75f, 0.3f };

        public static float ProbeRadius(Player p)
        {
            Rig r;
            // Returns -1 when the player has no rig or the rig is currently off.
            return p != null && rigs.TryGetValue(p.GetInstanceID(), out r) && r.On ? r.Radius : -1f;
        }

        /// <summary>Состав огня для диагностики: сколько копий включено, частицы, материал, размер и темп.</summary>
        public static string Diagnose(Player p)
        {
            Rig r;
            if (p == null || !rigs.TryGetValue(p.GetInstanceID(), out r)) return "no disc";
            var sb = new System.Text.StringBuilder();
            // Sums particle counts over the active copies and tracks the per-copy minimum and
            // maximum. It describes only the first copy's first system. With no active copies, lo
            // stays at int.MaxValue, so 0 is printed in its place.
            void Of(string name, Part[] parts, int on)
            {
                int alive = 0, lo = int.MaxValue, hi = 0;
                string desc = "-";
                for (int i = 0; i < on && i < parts.Length; i++)
                {
                    int n = 0;
                    foreach (var ps in parts[i].Ps) n += ps.particleCount;
                    alive += n;
                    lo = Mathf.Min(lo, n);
                    hi = Mathf.Max(hi, n);
                    if (i == 0)
                    {
                        var r0 = parts[i].Ps.Length > 0 ? parts[i].Ps[0].GetComponent<ParticleSystemRenderer>() : null;
                        var m0 = r0 != null ? r0.sharedMaterial : null;
                        desc = m0 == null ? "no material"
                            : (m0.name + " [" + (m0.shader != null ? m0.shader.name + (m0.shader.isSupported ? ", supported" : ", NOT SUPPORTED") : "no shader") + ", queue " + m0.renderQueue + "]");
                        desc += ", size " + (parts[i].Ps.Length > 0 ? parts[i].Ps[0].main.startSizeMultiplier.ToString("0.##") : "-") + ", rate " + (parts[i].Ps.Length > 0 ? parts[i].Ps[0].emission.rateOverTimeMultiplier.ToString("0.#") : "-");
                    }
                }
                sb.Append(name).Append(": ").Append(on).Append(" copies, particles ").Append(alive).Append(" (per copy ").Append(on > 0 ? lo : 0).Append("-").Append(hi).Append("), ").Append(desc).Append("; ");
            }
            Of("edge", r.Ring, r.RingOn);
            Of("inside", r.Inner, r.InnerOn);
            Of("sparks", r.Embers, r.EmbersOn);
            sb.Append("light ").Append(r.Lamp.intensity.ToString("0.##"));
            return sb.ToString();
        }
        public static int ProbeFlames(Player p)
        {
            Rig r;
            // This counts the laid-out ring and inner clones even when the rig is fading out.
            return p != null && rigs.TryGetValue(p.GetInstanceID(), out r) ? r.RingOn + r.InnerOn : 0;
        }
        public static float ProbeAlpha(Player p)
        {
            Rig r;
            return p != null && rigs.TryGetValue(p.GetInstanceID(), out r) ? r.Alpha : 0f;
        }
        public static Vector3 ProbeCentre(Player p)
        {
            Rig r;
            return p != null && rigs.TryGetValue(p.GetInstanceID(), out r) && r.Root != null ? r.Root.transform.position : Vector3.zero;
        }

        /// <param name="children">Префиксы имён дочерних СИСТЕМ, из которых берём огонь: без них попадались дым и топливо.</param>
        static bool Pick(GameObject pf, string from, string[] children, bool notSmoke, out Material mat, out ParticleSystem src)
        {
            // Returns the first renderer, in hierarchy order, that has a material, a render mode
            // other than None and no "smok" in its object or material name when notSmoke is set.
            // Its lowercased object name must start with one of the prefixes, or children must be
            // null to accept any. Because the names are lowercased, the prefixes must be lowercase
            // too.
            mat = null; src = null;
            if (pf == null) { Probe += from + ": no prefab; "; return false; }
            foreach (var r in pf.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                if (r.sharedMaterial == null || r.renderMode == ParticleSystemRenderMode.None) continue;
                var nm = r.gameObject.name.ToLowerInvariant();
                var mn = r.sharedMaterial.name.ToLowerInvariant();
                if (notSmoke && (nm.Contains("smok") || mn.Contains("smok"))) continue;
                bool hit = children == null;
                if (!hit) foreach (var c in children) if (nm.StartsWith(c)) { hit = true; break; }
                if (!hit) continue;
                mat = r.sharedMaterial;
                src = r.GetComponent<ParticleSystem>();
                Probe += from + "/" + r.gameObject.name + " -> " + r.sharedMaterial.name + "; ";
                return true;
            }
            Probe += from + ": no matching system; ";
            return false;
        }

        static GameObject BurningFx()
        {
            // Returns the first start-effect prefab of the Burning status effect that contains any
            // particle system, or null.
            var st = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectBurning) : null;
            var fx = st?.m_startEffects?.m_effectPrefabs;
            if (fx == null) return null;
            foreach (var e in fx)
                if (e?.m_prefab != null && e.m_prefab.GetComponentInChildren<ParticleSystem>(true) != null) return e.m_prefab;
            return null;
        }

        static void Look()
        {
            if (looked) return;
            looked = true;
            Probe = "";
            var pit = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fire_pit") : null;
            var tar = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_brazierfloor01") : null;
            // Tries three sources in order: the fire pit's flames, then the floor brazier, then
            // the Burning status effect. Each Pick overwrites both out values, so a failed attempt
            // leaves them null.
            if (!Pick(pit, "fire_pit", new[] { "low_flames", "flames" }, true, out flame, out flameSrc)
                && !Pick(tar, "piece_brazierfloor01", new[] { "flames", "fire" }, true, out flame, out flameSrc))
                Pick(BurningFx(), "status Burning", null, true, out flame, out flameSrc);
            // Sparks come only from the fire pit. Otherwise the flame material and source are
            // reused.
            if (!Pick(pit, "fire_pit", new[] { "sparcs", "sparks" }, true, out ember, out emberSrc)) { ember = flame; emberSrc = flameSrc; }
            if (flame == null) LogOnce.Say("[RetortFx]", "no fire material found - burning ground is hidden: " + Probe);
        }

        static Part Clone(ParticleSystem src, Transform parent, float size, float rateCap)
        {
            // Copies the whole source object under the rig, then destroys every component except
            // Transform, ParticleSystem and its renderer. Unity defers Destroy to the end of the
            // frame.
            var go = UnityEngine.Object.Instantiate(src.gameObject, parent, false);
            go.name = src.gameObject.name;
            foreach (var comp in go.GetComponentsInChildren<Component>(true))
                if (!(comp is Transform) && !(comp is ParticleSystem) && !(comp is ParticleSystemRenderer))
                    UnityEngine.Object.Destroy(comp);
            go.transform.localPosition = Vector3.zero;
            go.transform.localScale = Vector3.one;
            var pss = go.GetComponentsInChildren<ParticleSystem>(true);
            var p = new Part { Go = go, Ps = pss, Rate = new float[pss.Length] };
            for (int i = 0; i < pss.Length; i++)
            {
                var ps = pss[i];
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var m = ps.main;
                m.playOnAwake = false;
                m.loop = true;
                m.prewarm = false;
                // Local simulation space makes the existing particles move with the root as it
                // follows the player.
                m.simulationSpace = ParticleSystemSimulationSpace.Local;
                // Multiplies the source's own start size rather than replacing it.
                m.startSizeMultiplier *= size;
                m.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.58f, 0.24f, 0.55f));
                m.maxParticles = Mathf.Max(8, Mathf.CeilToInt(rateCap * 2f));
                var e = ps.emission;
                e.enabled = true;
                // The base rate is the source rate capped at rateCap, or rateCap when the source
                // rate is zero: a source rate of 20 with a cap of 7 gives 7, and 3 gives 3.
                // Emission is then zeroed, so nothing appears until Emit scales this rate by
                // alpha.
                p.Rate[i] = Mathf.Min(rateCap, e.rateOverTimeMultiplier > 0f ? e.rateOverTimeMultiplier : rateCap);
                e.rateOverTimeMultiplier = 0f;
                var r = ps.GetComponent<ParticleSystemRenderer>();
                if (r != null) { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; }
            }
            go.SetActive(true);
            return p;
        }

        static Part[] Clones(ParticleSystem src, Transform parent, float size, float rate, int n)
        {
            var a = new Part[n];
            for (int i = 0; i < n; i++) a[i] = Clone(src, parent, size, rate);
            return a;
        }

        static bool Renders(ParticleSystem ps)
        {
            var r = ps != null ? ps.GetComponent<ParticleSystemRenderer>() : null;
            // True only when the renderer's material has a shader the current platform supports.
            return r != null && r.sharedMaterial != null && r.sharedMaterial.shader != null && r.sharedMaterial.shader.isSupported;
        }

        static Rig Make()
        {
            // Pooled rigs were built from the same cached sources and reset on return, so they can
            // be reused as they are.
            if (pool.Count > 0) return pool.Pop();
            Look();
            // Returns null when no usable flame exists; Tick then skips that player.
            if (flameSrc == null || !Renders(flameSrc)) return null;
            var root = new GameObject("PT_RetortGround");
            UnityEngine.Object.DontDestroyOnLoad(root);
            var rig = new Rig
            {
                Root = root,
                Ring = Clones(flameSrc, root.transform, FlameSize, RingRate, RingMax),
                Inner = Clones(flameSrc, root.transform, InnerSize, InnerRate, InnerMax),
                Embers = Renders(emberSrc) ? Clones(emberSrc, root.transform, 1f, EmberRate, EmberMax) : Clones(flameSrc, root.transform, 0.5f, EmberRate, EmberMax),
            };
            var ligo = new GameObject("Lamp");
            ligo.transform.SetParent(root.transform, false);
            ligo.transform.localPosition = Vector3.up * 0.8f;
            rig.Lamp = ligo.AddComponent<Light>();
            rig.Lamp.type = LightType.Point;
            rig.Lamp.color = Glow;
            rig.Lamp.shadows = LightShadows.None;
            // The light stays dark until Emit scales its intensity by alpha.
            rig.Lamp.intensity = 0f;
            return rig;
        }

        static void Size(Rig rig, float radius)
        {
            // Skips the relayout when the radius has changed by less than 0.05. New and recycled
            // rigs hold -1, so their first call always lays out.
            if (Mathf.Abs(rig.Radius - radius) < 0.05f) return;
            rig.Radius = radius;
            // Example for radius 3: ring = round(2π·3/0.75) = 25; inner = round(π·9/7) = 4; embers
            // = round(4.5) = 4, because Mathf.RoundToInt rounds halves to even. Each count is then
            // clamped to its own range.
            rig.RingOn = Mathf.Clamp(Mathf.RoundToInt(Mathf.PI * 2f * radius / FlameStep), 8, RingMax);
            rig.InnerOn = Mathf.Clamp(Mathf.RoundToInt(Mathf.PI * radius * radius / 7f), 2, InnerMax);
            rig.EmbersOn = Mathf.Clamp(Mathf.RoundToInt(radius * 1.5f), 3, EmberMax);
            Lay(rig.Ring, rig.RingOn, i => radius, 0f);
            Lay(rig.Inner, rig.InnerOn, i => radius * innerAt[i % innerAt.Length], 0.37f);
            Lay(rig.Embers, rig.EmbersOn, i => radius * 0.5f, 0.21f);
            // The light's range grows with the disc; radius 3 gives 6.8.
            rig.Lamp.range = radius * 1.6f + 2f;
        }

        /// <summary>
        /// Activates the first on parts and deactivates the rest. Active parts are spaced evenly at
        /// angle (i/on + turn) full turns, at distance r(i) and height Lift.
        /// </summary>
        static void Lay(Part[] parts, int on, Func<int, float> r, float turn)
        {
            for (int i = 0; i < parts.Length; i++)
            {
                bool use = i < on;
                if (parts[i].Go.activeSelf != use) parts[i].Go.SetActive(use);
                if (!use) continue;
                float a = ((float)i / on + turn) * Mathf.PI * 2f, d = r(i);
                parts[i].Go.transform.localPosition = new Vector3(Mathf.Cos(a) * d, Lift, Mathf.Sin(a) * d);
            }
        }

        /// <summary>
        /// Sets each active clone's rate to its base rate times alpha. It starts a stopped system
        /// only when alpha is positive. At zero alpha the systems keep playing with no emission, so
        /// live particles finish their lifetime instead of vanishing.
        /// </summary>
        static void Emit(Part[] parts, int on, float alpha)
        {
            for (int i = 0; i < on && i < parts.Length; i++)
            {
                var p = parts[i];
                for (int k = 0; k < p.Ps.Length; k++)
                {
                    var e = p.Ps[k].emission;
                    e.rateOverTimeMultiplier = p.Rate[k] * alpha;
                    if (alpha > 0f && !p.Ps[k].isPlaying) p.Ps[k].Play(false);
                }
            }
        }

        static void Emit(Rig rig, float alpha)
        {
            Emit(rig.Ring, rig.RingOn, alpha);
            Emit(rig.Inner, rig.InnerOn, alpha);
            Emit(rig.Embers, rig.EmbersOn, alpha);
            rig.Lamp.intensity = 1.1f * alpha;
        }

        /// <summary>
        /// Stops and wipes the particles of every clone, including those Lay deactivated.
        /// </summary>
        static void Clear(Part[] parts)
        {
            foreach (var p in parts) foreach (var ps in p.Ps) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        static void Tick()
        {
            if (ZNet.instance == null) return;
            // Expiry is compared in network time, while the grace period after switching off uses
            // local Time.time.
            double now = ZNet.instance.GetTimeSeconds();
            var cam = GameCamera.instance;
            const float near = 60f;

            // Сначала снимаем подтверждение со всех, затем подтверждаем тех, кого видим в этом кадре.
            foreach (var pair in rigs) pair.Value.Live = false;
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p.m_nview == null || !p.m_nview.IsValid()) continue;
                var z = p.m_nview.GetZDO();
                if (z == null) continue;
                float until = z.GetFloat(UntilKey, 0f), radius = z.GetFloat(RadiusKey, 0f);
                int id = p.GetInstanceID();
                // A player counts as near within 60 units of the camera. Without a camera, every
                // player counts as near.
                bool near60 = cam == null || (cam.transform.position - p.transform.position).sqrMagnitude < near * near;
                bool on = radius > 0f && until > now && !p.IsDead() && near60;

                Rig rig;
                rigs.TryGetValue(id, out rig);
                // Players that are off and have no rig cost nothing; a rig is only created while a
                // player is on.
                if (!on && rig == null) continue;
                if (rig == null)
                {
                    rig = Make();
                    if (rig == null) continue;
                    rigs[id] = rig;
                    // Alpha 0 makes the new rig fade in, and Radius -1 forces Size to lay it out.
                    rig.Alpha = 0f;
                    rig.Radius = -1f;
                }
                rig.Owner = p;
                rig.Live = true;
                rig.On = on;
                // OffAt – момент ПЕРВОГО тика «выгорел/умер»: точка концовки начинается один раз, повторные тики не сдвигают её.
                if (on) { Size(rig, radius); rig.OffAt = -1f; }
                else if (rig.OffAt < 0f) rig.OffAt = Time.time;
                float left = (float)(until - now);
                float target = on ? Mathf.Clamp01(left / FadeOut) : 0f;
                // Rising uses the FadeIn rate and falling uses the FadeOut rate. At 60 fps a
                // rising rig gains about 0.067 per frame and reaches full alpha in about 15
                // frames.
                rig.Alpha = Mathf.MoveTowards(rig.Alpha, target, Time.deltaTime / (target > rig.Alpha ? FadeIn : FadeOut));
                if (!rig.Root.activeSelf) rig.Root.SetActive(true);
                rig.Root.transform.position = p.transform.position + Vector3.up * 0.05f;
                Emit(rig, rig.Alpha);
                // After 1.5 s off, the rig loses its confirmation and is recycled below; by then
                // alpha has already reached zero, which takes at most 0.45 s.
                if (!on && Time.time - rig.OffAt > 1.5f) rig.Live = false;
            }

            // Всех, кого этот тик не подтвердил, гасим и возвращаем в пул.
            gone.Clear();
            // Also catches rigs whose player no longer appears in GetAllPlayers.
            foreach (var pair in rigs) if (!pair.Value.Live) gone.Add(pair.Key);
            foreach (var id in gone)
            {
                var r = rigs[id];
                rigs.Remove(id);
                Clear(r.Ring); Clear(r.Inner); Clear(r.Embers);
                // Restores the fields Tick relies on, so a popped rig behaves like a freshly made
                // one.
                r.Radius = -1f; r.On = false; r.OffAt = -1f;
                r.Lamp.intensity = 0f;
                r.Root.SetActive(false);
                r.Owner = null; r.Alpha = 0f;
                pool.Push(r);
            }
        }

        /// <summary>
        /// Part is one clone. Rate runs parallel to Ps and holds each system's base rate from
        /// Clone.
        /// </summary>
        sealed class Part
        {
            public GameObject Go;
            public ParticleSystem[] Ps;
            public float[] Rate;
        }
        sealed class Rig
        {
            public GameObject Root;
            public Part[] Ring, Inner, Embers;
            public Light Lamp;
            public int RingOn, InnerOn, EmbersOn;
            /// <summary>
            /// OffAt stays -1 while on and is set once to the local time of the first tick that
            /// sees the rig off.
            /// </summary>
            public float Radius = -1f, Alpha, OffAt = -1f;
            public bool Live, On;
            public Player Owner;
        }
        /// <summary>
        /// Driver is a single persistent object. Ensure does nothing once it exists or when
        /// Env.Headless is set.
        /// </summary>
        sealed class Driver : MonoBehaviour
        {
            static Driver one;
            public static void Ensure()
            {
                if (one != null || Env.Headless) return;
                var go = new GameObject("PT_RetortFx");
                UnityEngine.Object.DontDestroyOnLoad(go);
                one = go.AddComponent<Driver>();
            }
            void LateUpdate()
            {
                // Exceptions go to Guard.Report instead of escaping LateUpdate, and the next frame
                // runs Tick again.
                try { Tick(); }
                catch (Exception e) { Guard.Report("сигилы: горящая земля", e); }
            }
        }

        /// <summary>
        /// This Harmony postfix on Player.OnSpawned starts the driver on clients that never call
        /// Publish, so they can still show other players' marks.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class Spawned
        {
            static void Postfix() { Driver.Ensure(); }
        }
    }
}
