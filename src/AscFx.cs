using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The signature effects behind the named passives.
    ///
    /// **Spectral flight**: a translucent ghost of the struck ITEM rises off where the hit
    /// landed and flies to the target. The ghost is a model of the item's own drop prefab,
    /// painted translucent cyan, so a sword reads as a sword.
    ///
    /// **Last Thread** (held and paid): a thread between two characters, drawn from one end
    /// to the other and fading out.
    ///
    /// Fx is synced with one ZPackage per effect to everyone, and each client plays it
    /// locally by prefab name from fixed recipes when the camera is within audible range.
    /// </summary>
    public static class AscFx
    {
        private const string Rpc = "PT_AscFx";
        private static ZRoutedRpc registered;

        /// <summary>Every effect name actually instanced, for the dedicated server harness to assert on.</summary>
        public static readonly List<string> Spawned = new List<string>();

        /// <summary>Fired per instanced prefab - headless tests note VFX without a renderer.</summary>
        public static Action<string> Noted;
        public static readonly int[] Played = new int[(int)Kind.Count];
        public static readonly int[] FromOthers = new int[(int)Kind.Count];

        public static int FlightsLive { get { return Flight.Live; } }

        public enum Kind : byte
        {
            SpectralFlight = 1, // a = where the hit landed, b = the target, seconds = flight time
            LastThreadHeld = 2,
            LastThreadPaid = 3,
            Fissure = 4, // a vein lit between a and b, two gouts
            Stance = 5, // one ring
            Fortified = 6, // a raised ring
            Rhythm = 7, // a small ring, quieter
            Memory = 8, // a wide ring
            Count = 9,
        }

        // Floods are capped per kind: the same kind at the same place inside its window
        // does not repeat.
        private static readonly float[] lastAt = new float[(int)Kind.Count];
        private static readonly Vector3[] lastPos = new Vector3[(int)Kind.Count];

        // ONE recipe table shared by spawning and prewarm.
        // First name that resolves wins per beat, so renamed/absent asset names fall back instead
        // of skipping the beat. Order within each slot encodes preference.
        private static readonly Dictionary<Kind, string[][]> recipes = new Dictionary<Kind, string[][]>
        {
            { Kind.SpectralFlight, new[] { new[] { "sfx_spear_throw", "sfx_bomb_throw" } } },
            { Kind.LastThreadHeld, new[] { new[] { "fx_StaffShield_Hit", "vfx_StaffShield" },
                                           new[] { "sfx_shieldgenerator_hit", "sfx_StaffLightning_charge" } } },
            { Kind.LastThreadPaid, new[] { new[] { "sfx_weapons_blood_enable", "sfx_hit" } } },
            { Kind.Fissure, new[] { new[] { "vfx_RockHit" } } },
            // One strike, one thud.
            { Kind.Stance, new[] { new[] { "vfx_RockHit" }, new[] { "sfx_rock_hit" } } },
            { Kind.Fortified, new[] { new[] { "vfx_RockDestroyed", "vfx_RockHit" }, new[] { "sfx_rock_destroyed", "sfx_rock_hit" } } },
            { Kind.Memory, new[] { new[] { "vfx_RockDestroyed", "vfx_RockHit" }, new[] { "sfx_rock_hit" } } },
            { Kind.Rhythm, new[] { new[] { "vfx_perfectblock" }, new[] { "sfx_gdking_stomp" } } },
        };
        private static readonly Color ThreadRed = new Color(1f, 0.32f, 0.18f, 1f);
        private static readonly Color Molten = new Color(1f, 0.45f, 0.12f, 1f);
        private static readonly Color Spectral = new Color(0.45f, 0.95f, 1f, 0.85f);
        private static readonly Color Earth = new Color(0.85f, 0.62f, 0.32f, 1f);
        private static readonly Color Gold = new Color(1f, 0.8f, 0.42f, 1f);

        private static void Register()
        {
            // Registration is tied to the live ZRoutedRpc instance, so a new instance after a
            // world reload registers again, while repeat calls on the same instance do nothing.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, Received);
            registered = ZRoutedRpc.instance;
        }

        public static void Play(Kind kind, Vector3 a, Vector3 b, float seconds, float size = 1f,
                                string item = "", ZDOID who = default, ZDOID from = default)
        {
            Register();
            var p = new ZPackage();
            p.Write((int)kind); p.Write(a); p.Write(b); p.Write(seconds); p.Write(size);
            p.Write(item ?? ""); p.Write(who); p.Write(from);
            // Routed to every peer (target 0), the sender included, so the local player sees the
            // effect through Received like everyone else. Without a router it is shown directly,
            // and the clamps in Received are skipped.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0, Rpc, p);
            else Show(kind, a, b, seconds, size, item ?? "", who, from);
        }

        private static void Received(long sender, ZPackage pkg)
        {
            try
            {
                var kind = (Kind)pkg.ReadInt();
                Vector3 a = pkg.ReadVector3(), b = pkg.ReadVector3();
                float seconds = pkg.ReadSingle(), size = pkg.ReadSingle();
                string item = pkg.ReadString();
                ZDOID who = pkg.ReadZDOID(), from = pkg.ReadZDOID();
                // A sender enum this build does not model is NOT a kind this build can show.
                // NaN flights ran ghosts off to infinity.
                if (kind <= 0 || kind >= Kind.Count || float.IsNaN(seconds) || seconds > 30f) return;
                // Counts only packets from other peers, so tests can tell remote effects from the
                // local echo.
                if (ZNet.instance != null && sender != ZNet.GetUID()) FromOthers[(int)kind]++;
                // Seconds past 30 and NaN are rejected above, so this clamp only lifts negatives
                // to 0. Size is held to 0.2..4, so a bad size cannot blow an effect up or shrink
                // it to nothing.
                Show(kind, a, b, Mathf.Clamp(seconds, 0f, 30f), Mathf.Clamp(size, 0.2f, 4f), item, who, from);
            }
            catch (Exception e) { Guard.Report("эффект посвящения", e); }
        }

        private static void Show(Kind kind, Vector3 a, Vector3 b, float seconds, float size, string item,
                                 ZDOID who, ZDOID from)
        {
            if (Env.Headless) return;
            var cam = GameCamera.instance;
            // Drawn only if the camera is within fx.audible of either end. A thread or flight
            // whose far end is near still shows. With no camera, the effect always passes this
            // check.
            if (cam != null && (cam.transform.position - a).sqrMagnitude > Tunables.Of("fx.audible") * Tunables.Of("fx.audible")
                            && (cam.transform.position - b).sqrMagnitude > Tunables.Of("fx.audible") * Tunables.Of("fx.audible"))
                return;

            // Per-kind coalescing window: the same kind at the same place does not repeat inside it.
            int k = (int)kind;
            // Flights and fissures coalesce for only 0.05 s so rapid hits still each fly. Rings
            // hold for 0.8 s. Threads and other kinds hold for 0.35 s.
            float window = kind == Kind.SpectralFlight || kind == Kind.Fissure ? 0.05f
                         : kind == Kind.Stance || kind == Kind.Fortified || kind == Kind.Rhythm || kind == Kind.Memory ? 0.8f : 0.35f;
            // Suppressed only when both in time and within 1 m of the last one of this kind. A hit
            // 2 m away plays at once.
            if (Time.time - lastAt[k] < window && (lastPos[k] - a).sqrMagnitude < 1f) return;
            // Played counts only effects past the audible and coalescing checks.
            lastAt[k] = Time.time; lastPos[k] = a;
            Played[k]++;
            Vector3 dir = b - a;
            // Coincident points (under 1 cm apart) have no direction, so LookRotation is not given
            // a zero vector.
            Quaternion rot = dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir.normalized) : Quaternion.identity;

            // Geometry each event carries ON TOP of its borrowed beat.
            switch (kind)
            {
                case Kind.SpectralFlight:
                    Flight.Launch(a, b, seconds, item, who); break;
                case Kind.LastThreadHeld:
                    Thread.Show(a, b, from, who, seconds > 0 ? seconds : 0.9f, ThreadRed, new Color(1f, 0.85f, 0.55f)); break;
                case Kind.LastThreadPaid:
                    // Ends are swapped against the held thread, so the paid thread is drawn from b
                    // to a.
                    Thread.Show(b, a, who, from, 0.8f, new Color(0.75f, 0.05f, 0.05f), new Color(1f, 0.35f, 0.25f)); break;
                case Kind.Stance:
                    Ring.Show(a, 0.9f, 1.9f, 0.35f, Earth); break;
                case Kind.Fortified:
                    Ring.Show(a + Vector3.up * 0.9f, 0.5f, 0.9f, 0.45f, Gold); break;
                case Kind.Rhythm:
                    Ring.Show(a, 0.4f, 1f, 0.25f, Gold); break;
                case Kind.Memory:
                    // Memory's ring scales by size, for example size 2 grows from 1.2 to 2. Its
                    // beat is spawned at scale 1 below so the rock burst does not grow too.
                    Ring.Show(a, size * 0.6f, size, 0.5f, Earth); break;
                case Kind.Fissure:
                    Vector3 mid = (a + b) * 0.5f;
                    // Slot ids 7300..7305 cycle with the play count, so up to six fissures can be
                    // on screen before a slot is reused.
                    BondFx.Draw(7300 + (Played[k] % 6), a + Vector3.up * 0.06f, b + Vector3.up * 0.06f, Molten, 0.9f, seconds, mid + Vector3.up * 0.06f);
                    // Fissure spawns its beat at b here and again at a below, giving the two
                    // gouts.
                    Spawn(recipes[kind], b, rot, size);
                    break;
            }

            // The recipe's beat: at b for a held thread, at a otherwise
            Spawn(recipes[kind], kind == Kind.LastThreadHeld ? b : a, rot, kind == Kind.Memory ? 1f : size,
                  kind == Kind.Rhythm ? 0.5f : kind == Kind.LastThreadPaid ? 0.6f : 1f);
        }

        // First name that resolves per beat - see the recipes note.
        private static void Spawn(string[][] recipe, Vector3 at, Quaternion rot, float size, float volume = 1f)
        {
            foreach (string[] slot in recipe)
                foreach (string name in slot)
                {
                    // Within a slot, names are tried in order and the first that resolves is
                    // spawned. Later names are fallbacks, not extras.
                    var proto = WaveFx.Resolve(name);
                    if (proto == null) continue;
                    var g = Fx.Local(proto, at, rot);
                    // A null from Fx.Local ends only this slot. The next slot still tries to
                    // spawn.
                    if (g == null) break;                // Fx budget full - skip the rest of this beat
                    if (Mathf.Abs(size - 1f) > 0.01f)
                    {
                        // Whole-effect, NOT one mesh's local scale: particles follow the hierarchy's scale.
                        g.transform.localScale *= size;
                        foreach (var ps in g.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            var main = ps.main;
                            // Hierarchy scaling mode makes the particles follow the scaled
                            // transform. Without it, scaling the root leaves the particles at
                            // their authored size.
                            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                        }
                    }
                    if (volume < 0.99f)
                        foreach (var au in g.GetComponentsInChildren<AudioSource>(true)) au.volume *= volume;
                    Note(name);
                    break;
                }
        }

        private static void Note(string name)
        {
            // Capped at 256 names so a long session cannot grow the list without bound. Noted
            // still fires past the cap.
            if (Spawned.Count < 256) Spawned.Add(name);
            Noted?.Invoke(name);
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Spawn_
        {
            static bool Prepare() { return true; }
            static void Postfix(Player __instance)
            {
                Register();
                // Register runs for every spawned player. Prewarm runs only for the local one and
                // never headless.
                if (__instance != Player.m_localPlayer || Env.Headless) return;

                var protos = new List<GameObject>();
                foreach (var lists in recipes.Values)
                    foreach (var slot in lists)
                        foreach (var n in slot)
                        {
                            var g = WaveFx.Resolve(n);
                            // Prewarms only the first name that resolves per slot, the same one
                            // Spawn would pick.
                            if (g != null) { protos.Add(g); break; }
                        }
                try { Fx.Prewarm(protos); } catch { }
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Hook
        {
            static bool Prepare() { return true; }
            /// <summary>
            /// Clearing the remembered instance on Game.Start lets the next Register call bind the
            /// handler to the fresh ZRoutedRpc.
            /// </summary>
            static void Postfix() { registered = null; }
        }

        /// <summary>An expanding ring of light drawn from line points, fading out. Visuals
        /// only; no ZDO, no RPC.</summary>
        private sealed class Ring : MonoBehaviour
        {
            private LineRenderer l;
            private Vector3 at;
            private float r0, r1, born, life;
            private Color c;

            public static void Show(Vector3 at, float r0, float r1, float life, Color c)
            {
                var mat = BondFx.SoftMaterial;
                if (mat == null) return;
                var go = new GameObject("PT_AscRing");
                var ring = go.AddComponent<Ring>();
                ring.at = at + Vector3.up * 0.08f; ring.r0 = r0; ring.r1 = r1;
                // Life is at least 0.1 s so the divide in Update never sees zero.
                ring.born = Time.time; ring.life = Mathf.Max(0.1f, life); ring.c = c;
                ring.l = go.AddComponent<LineRenderer>();
                ring.l.sharedMaterial = mat;
                ring.l.useWorldSpace = true; ring.l.loop = true; ring.l.positionCount = 40;
                ring.l.alignment = LineAlignment.View;
                ring.l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ring.l.receiveShadows = false;
                ring.Draw(0f);                     // pose before the first rasterised frame
                // Destroy is a backstop half a second after life, in case Update stops running.
                Destroy(go, ring.life + 0.5f);
                AscFx.Note("ring");
            }

            private void Update()
            {
                float t = (Time.time - born) / life;
                if (t >= 1f || t < 0f) { Destroy(gameObject); return; }
                try { Draw(t); } catch { Destroy(gameObject); }
            }

            private void Draw(float t)
            {
                // Ease out: at t = 0.5 the radius is already 75% of the way out.
                float e = 1f - (1f - t) * (1f - t);                 // ease out: fast arrival
                float r = Mathf.Lerp(r0, r1, e);
                for (int i = 0; i < 40; i++)
                {
                    float a = i / 40f * Mathf.PI * 2f;
                    l.SetPosition(i, at + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
                }
                // Alpha rises to full by t = 0.1, then falls linearly. At t = 0.5 it is 0.5.
                float alpha = Mathf.Min(1f, t * 10f) * (1f - t);   // pop in, fade to nothing
                l.widthMultiplier = Mathf.Lerp(0.22f, 0.08f, t);
                var o = new Color(c.r, c.g, c.b, alpha);
                l.startColor = l.endColor = o;
            }
        }

        /// <summary>THE LAST THREAD: a bright CORE thread with a bright point travelling
        /// along it, a wider GLOW, endpoints following the live characters involved, a short
        /// arc so it reads as a string of light rather than a ruler, and a fade.</summary>
        private sealed class Thread : MonoBehaviour
        {
            private static readonly List<Thread> live = new List<Thread>();

            private LineRenderer core, glow;
            private Vector3 a, b;                 // last known (frozen if a character is out of reach)
            private ZDOID from, to;
            private float born, life;
            private Color glowC, coreC;

            public static void Show(Vector3 a, Vector3 b, ZDOID from, ZDOID to, float seconds,
                                    Color glowColour, Color coreColour)
            {
                var mat = BondFx.SoftMaterial;
                // At most six threads exist at once. Extra requests are dropped, not queued.
                if (mat == null || live.Count >= 6) return;
                var go = new GameObject("PT_LastThread");
                var t = go.AddComponent<Thread>();
                t.a = a; t.b = b; t.from = from; t.to = to; t.born = Time.time;
                // Life is held to 0.3..3 s whatever the sender asks for.
                t.life = Mathf.Clamp(seconds, 0.3f, 3f); t.glowC = glowColour; t.coreC = coreColour;
                t.core = Line(go.transform, mat, 0.08f);
                t.glow = Line(go.transform, mat, 0.30f);
                t.Draw(0f);                           // visible on the first frame it exists
                Destroy(go, t.life + 1f);
                live.Add(t);
                AscFx.Note("thread");
            }

            private static LineRenderer Line(Transform parent, Material m, float width)
            {
                var l = new GameObject("l").AddComponent<LineRenderer>();
                l.transform.SetParent(parent, false);
                l.sharedMaterial = m;
                l.useWorldSpace = true;
                l.alignment = LineAlignment.View;   // always facing the camera
                l.numCapVertices = 3;
                l.positionCount = 16;
                l.widthMultiplier = width;
                l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                l.receiveShadows = false;
                return l;
            }

            private static Vector3 At(ZDOID id, Vector3 fallback)
            {
                if (id == ZDOID.None || ZNetScene.instance == null) return fallback;
                var go = ZNetScene.instance.FindInstance(id);
                if (go == null) return fallback;
                var ch = go.GetComponent<Character>();
                // Follows a live character, raised 0.2 m above its centre. A missing or dead one
                // keeps the last known point.
                if (ch != null && !ch.IsDead()) return ch.GetCenterPoint() + Vector3.up * 0.2f;
                return fallback;                     // it left: hold where the thread last knew it
            }

            private void Update()
            {
                float t = (Time.time - born) / life;
                if (t >= 1f || t < 0f) { Destroy(gameObject); return; }
                try { Draw(t); }
                catch { Destroy(gameObject); }        // a renderer that throws is drawn once, not forever
            }

            private void Draw(float t)
            {
                a = At(from, a); b = At(to, b);
                // 3600 is 60 m squared. Beyond that the thread hides for this frame but may show
                // again if the ends come back within range.
                if ((a - b).sqrMagnitude > 3600f)
                {
                    // One end is far away: a torn thread, not a beam across the map.
                    // Hidden, never stretched.
                    core.enabled = glow.enabled = false;
                    return;
                }
                // Fades in over the first eighth of life and out over the last third.
                float fade = Mathf.Min(1f, t * 8f) * Mathf.Clamp01((1f - t) * 3f);
                // The bright point travels the length 2.2 times a second and wraps back to the
                // start.
                float flow = Mathf.Repeat((Time.time - born) * 2.2f, 1f);
                for (int i = 0; i < 16; i++)
                {
                    float u = i / 15f;
                    // Sixteen points along the span, lifted by a sine arc that peaks 0.12 m at the
                    // middle.
                    Vector3 p = Vector3.Lerp(a, b, u) + Vector3.up * (Mathf.Sin(u * Mathf.PI) * 0.12f);
                    core.SetPosition(i, p);
                    glow.SetPosition(i, p);
                }
                Paint(core, coreC, fade, flow, 1f);
                Paint(glow, glowC, fade * 0.65f, flow, 0.7f);
            }

            private static void Paint(LineRenderer l, Color c, float alpha, float pulse, float bright)
            {
                // A travelling bright point: the thread reads as alive, not as a ruler.
                var g = new Gradient();
                g.SetKeys(new[]
                {
                    new GradientColorKey(c, 0f),
                    new GradientColorKey(Color.Lerp(c, Color.white, 0.5f), Mathf.Clamp(pulse, 0.01f, 0.99f)),
                    new GradientColorKey(c, 1f),
                }, new[]
                {
                    new GradientAlphaKey(alpha * 0.7f * bright, 0f),
                    new GradientAlphaKey(alpha * 1.0f * bright, Mathf.Clamp(pulse, 0.01f, 0.99f)),
                    new GradientAlphaKey(alpha * 0.8f * bright, 1f),
                });
                l.colorGradient = g;
            }

            /// <summary>
            /// Dropping out of the live list on destroy keeps the six-thread cap counting only
            /// threads that exist.
            /// </summary>
            private void OnDestroy() { live.Remove(this); }
        }

        /// <summary>The item's own silhouette flying from the hit to the target, following
        /// the target while it lives, and fading only once it has arrived. At most eight fly
        /// at once.</summary>
        private sealed class Flight : MonoBehaviour
        {
            private const int MaxLive = 8;

            private static readonly List<Flight> live = new List<Flight>();
            public static int Live { get { return live.Count; } }

            public LineRenderer trail;
            private readonly Vector3[] path = new Vector3[10];
            private int pathN;
            private Vector3 from, to;
            private float born, life;
            private ZDOID target;
            private float spin;

            public static void Launch(Vector3 from, Vector3 to, float seconds, string item, ZDOID target)
            {
                // An empty item name, or eight flights already live, launches nothing.
                if (live.Count >= MaxLive || string.IsNullOrEmpty(item)) return;
                GameObject proto = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
                var sourceDrop = proto != null ? proto.GetComponent<ItemDrop>() : null;
                if (sourceDrop == null) return;
                // The item data is cloned so setting its drop prefab does not change the ObjectDB
                // prefab's own data.
                ItemDrop.ItemData data = sourceDrop.m_itemData.Clone();
                data.m_dropPrefab = proto;

                GameObject model = PhantomGhosts.Model(data);
                if (model == null) return;
                Note("ghost:" + item);

                foreach (var mr in model.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // These are shared materials, so the tint lands on the material asset itself,
                    // not on a per-renderer copy.
                    Material m = mr.sharedMaterial;
                    if (m == null) continue;
                    if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", Spectral);
                    if (m.HasProperty("_Color")) m.SetColor("_Color", Spectral);
                    if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", Spectral * 1.6f); }
                }
                var lightGo = new GameObject("light").AddComponent<Light>();
                lightGo.transform.SetParent(model.transform, false);
                lightGo.type = LightType.Point;
                lightGo.color = new Color(0.55f, 0.95f, 1f);
                lightGo.range = 3f; lightGo.intensity = 1.6f; lightGo.shadows = LightShadows.None;

                // The trail BEHIND the ghost, in the soft material.
                Material trailMat = BondFx.SoftMaterial;
                LineRenderer trail = null;
                if (trailMat != null)
                {
                    trail = new GameObject("trail").AddComponent<LineRenderer>();
                    trail.transform.SetParent(model.transform, false);
                    trail.sharedMaterial = trailMat;
                    trail.useWorldSpace = true;
                    trail.alignment = LineAlignment.View;
                    trail.numCapVertices = 2;
                    trail.positionCount = 0;
                    trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    trail.receiveShadows = false;
                    trail.widthCurve = new AnimationCurve(new Keyframe(0f, 0.02f), new Keyframe(1f, 0.16f));
                    var g = new Gradient();
                    g.SetKeys(new[] { new GradientColorKey(new Color(0.55f, 0.95f, 1f), 0f),
                                      new GradientColorKey(Color.white, 1f) },
                              new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 1f) });
                    trail.colorGradient = g;
                }

                var f = model.AddComponent<Flight>();
                f.trail = trail;
                // Destroy is a backstop 1 s past the 1.25 × life span that Update uses.
                Destroy(model, Mathf.Max(0.12f, seconds) * 1.25f + 1f);
                f.from = from; f.to = to; f.target = target;
                f.spin = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                f.born = Time.time;
                // Life is at least 0.12 s. For example, seconds 0 flies in 0.12 s and fades out by
                // 0.15 s.
                f.life = Mathf.Max(0.12f, seconds);
                model.transform.position = from;
                live.Add(f);
            }
            private void Update()
            {
                float tNow = (Time.time - born) / life;
                // After arrival (t past 1) the ghost lingers a quarter of its life at the target
                // while it fades.
                if (tNow >= 1.25f || tNow < 0f) { Destroy(gameObject); return; }
                try { Step(tNow); }
                catch { Destroy(gameObject); }        // a renderer that throws is drawn once, not forever
            }

            private void Step(float tNow)
            {
                // The target may MOVE - follow it while it lives.
                GameObject tgt = target != ZDOID.None && ZNetScene.instance != null
                    ? ZNetScene.instance.FindInstance(target) : null;
                var tc = tgt != null ? tgt.GetComponent<Character>() : null;
                // Only a live target pulls the end point. After it dies the ghost heads for the
                // last known point.
                if (tc != null && !tc.IsDead()) to = tc.GetCenterPoint();

                // Height is capped at 1.2 m. For example, a 5 m flight arcs 0.6 m high.
                float t = Mathf.Clamp01(tNow);
                // A soft arc upward, descending to the target.
                Vector3 p = Vector3.Lerp(from, to, t) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * Mathf.Min(1.2f, 0.12f * Vector3.Distance(from, to)));
                // Travel direction: toward the destination, or along the whole path once there.
                Vector3 ahead = to - p;
                // At arrival p equals to, so the direction falls back to the whole path and
                // LookRotation never gets a zero vector.
                if (ahead.sqrMagnitude < 0.0001f) ahead = to - from;
                transform.position = p;
                transform.rotation = Quaternion.LookRotation(ahead.normalized, Vector3.up)
                                   * Quaternion.Euler(90f + (1f - t) * 720f * spin, 0f, 0f); // nose-first, two tumbles
                // Fade up at launch, fade out through the last stretch.
                float appear = tNow <= 1f ? Mathf.Min(1f, tNow * 6f) : Mathf.Clamp01((1.25f - tNow) * 4f);
                // Scale never drops below 5% of full, so the model is not flattened to zero.
                transform.localScale = Vector3.one * 1.5f * Mathf.Max(0.05f, appear);

                if (trail != null)
                {
                    if (tNow <= 1f)
                    {
                        // The trail keeps the last ten positions, shifting the oldest out. It
                        // stops growing once the ghost arrives.
                        if (pathN < path.Length) path[pathN++] = p;
                        else
                        {
                            Array.Copy(path, 1, path, 0, path.Length - 1);
                            path[path.Length - 1] = p;
                        }
                    }
                    trail.positionCount = pathN;
                    for (int i = 0; i < pathN; i++) trail.SetPosition(i, path[i]);
                }
            }

            /// <summary>
            /// Leaving the live list on destroy frees a slot under MaxLive for the next launch.
            /// </summary>
            private void OnDestroy() { live.Remove(this); }
        }
    }
}
