/*
 * Turns storm cue requests into one-shot visuals and sounds shown on every peer that has
 * registered the handler. Play sends a cue index, two positions and a size through a routed RPC,
 * or shows the cue locally when no RPC instance exists. Show then filters by camera range and by a
 * per-cue repeat gap before it builds particle flashes, rings, rain, scorch marks, bolts, a game
 * hit prefab and a ladder of sounds. Register must run before Play's RPC can reach Show, so Play
 * calls it lazily and Harmony postfixes on spawn, network start and game start call it too. All
 * effects share static state: per-cue throttling arrays, public tallies of what each cue produced,
 * and two lazily built materials. A separate Player.Update postfix draws a periodic rain edge
 * around players in cloud form, throttled per player.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Эффекты повелителя бури: вспышки, кольца, дождь, разряды и звуки,
    /// рассылаемые всем клиентам.
    /// </summary>
    public static class StormLordFx
    {
        /// <summary>
        /// Cues travel over the network as ints. Count is not a cue but the size of every per-cue
        /// array, and Show drops any received value outside 0 to Count minus 1.
        /// </summary>
        public enum Cue
        {
            CloudForm,
            ReachFull,
            Bolt,
            FleshArc,
            SplitCrit,
            Victory,
            Echo,
            Ward,
            Count
        }

        /// <summary>
        /// Name under which the handler is registered and invoked, so the sending and receiving
        /// sides must use the same string.
        /// </summary>
        private const string Rpc = "PT_StormLordFx";

        public static readonly Color Shock = new Color(0.57f, 0.65f, 0.94f);
        public static readonly Color ShockLight = new Color(0.87f, 0.9f, 1f);
        public static readonly Color Wet = new Color(0.41f, 0.62f, 0.74f);
        public static readonly Color WetLight = new Color(0.76f, 0.87f, 0.93f);
        private static readonly Color Gold = new Color(1f, 0.8f, 0.42f);

        /// <summary>
        /// Game hit prefabs for the two cues that have one. Show tries the names in order, spawns
        /// only the first that resolves and multiplies its scale by the float, so Bolt's prefab
        /// ends at 0.9 and Ward's at 0.6 of its own size. Prewarm reads the same table.
        /// </summary>
        private static readonly Dictionary<Cue, (string[] clips, float volume)> Vanilla =
            new Dictionary<Cue, (string[], float)>
        {
            { Cue.Bolt, (new[]
            {
                "fx_lightningstaffprojectile_hit",
                "fx_chainlightning_hit",
                "fx_lightningweapon_hit"
            }, 0.9f) },
            { Cue.Ward, (new[]
            {
                "fx_float_hitwater",
                "fx_land_water"
            }, 0.6f) }
        };

        /// <summary>
        /// Time and position of the last accepted Show for each cue, indexed by the cue's int
        /// value.
        /// </summary>
        private static readonly float[] lastAt = new float[(int)Cue.Count];
        private static readonly Vector3[] lastPos = new Vector3[(int)Cue.Count];
        /// <summary>
        /// Public tallies indexed by cue. Shown counts accepted Show calls. Seen collects the names
        /// of effect kinds Show requested and of game prefabs and sounds it managed to spawn, and
        /// the set keeps each name once however often it repeats.
        /// </summary>
        public static readonly int[] Shown = new int[(int)Cue.Count];
        public static readonly HashSet<string>[] Seen = MakeSeen();
        /// <summary>
        /// Next time each player may get a rain edge, written only by the Edge patch.
        /// </summary>
        private static readonly Dictionary<Player, float> edgeNext = new Dictionary<Player, float>();

        /// <summary>
        /// RPC instance that already holds the handler. Comparing it with the current instance lets
        /// Register add the handler once per instance.
        /// </summary>
        private static ZRoutedRpc registered;
        /// <summary>
        /// Cached soft round-particle material and its texture, built on first use by Soft and kept
        /// across scene loads.
        /// </summary>
        private static Material soft;
        private static Texture2D softTex;

        /// <summary>
        /// Fills every slot with an empty set, so Seen[index] is never null when Show reads it.
        /// </summary>
        private static HashSet<string>[] MakeSeen()
        {
            HashSet<string>[] seen = new HashSet<string>[(int)Cue.Count];
            for (int i = 0; i < seen.Length; i++)
            {
                seen[i] = new HashSet<string>();
            }

            return seen;
        }

        /// <summary>Куда записывается, что показал и издал один вызов.</summary>
        private struct Trace
        {
            /// <summary>
            /// Holds a reference to the cue's shared Seen set, so anything added through a copy of
            /// Trace still lands in Seen.
            /// </summary>
            public HashSet<string> seen;
        }

        /// <summary>Ступень звука: клипы по очереди, первый найденный играет с этой громкостью.</summary>
        private struct Step
        {
            /// <summary>
            /// Names are tried in order, and only the first one that resolves and spawns plays, at
            /// Volume times the clip's own modifier.
            /// </summary>
            public string[] Names;
            public float Volume;

            /// <summary>
            /// Volume comes first because params must be last: Step(0.9f, a, b) means try a, then
            /// b, at 0.9.
            /// </summary>
            public Step(float v, params string[] n)
            {
                Names = n;
                Volume = v;
            }
        }

        /// <summary>
        /// Builds a fresh ladder on every call. Each Step plays at most one clip, so Bolt and
        /// Victory can layer two sounds while the other cues play one. Count and any unlisted value
        /// return an empty array, so those cues play no sound.
        /// </summary>
        private static Step[] Sounds(Cue cue)
        {
            switch (cue)
            {
                case Cue.CloudForm: return new[] { new Step(0.45f, "sfx_mistlands_thunder", "sfx_thunder") };
                case Cue.ReachFull: return new[] { new Step(0.5f, "sfx_StaffLightning_charge", "sfx_staff_lightning_charge") };
                case Cue.Bolt: return new[]
                {
                    new Step(0.9f, "sfx_weapons_lightning_impact", "sfx_StaffLightning_fire", "sfx_staff_lightning_fire"),
                    new Step(0.35f, "sfx_staffthunderblood_thunder", "sfx_thunder")
                };
                case Cue.FleshArc: return new[] { new Step(0.8f, "sfx_weapons_lightning_chain", "sfx_weapons_lightning_impact") };
                case Cue.SplitCrit: return new[] { new Step(0.8f, "sfx_weapons_lightning_impact", "sfx_weapons_lightning_enable") };
                case Cue.Victory: return new[]
                {
                    new Step(0.45f, "sfx_thunder", "sfx_staffthunderblood_thunder"),
                    new Step(0.6f, "sfx_weapons_lightning_chain", "sfx_weapons_lightning_impact")
                };
                case Cue.Echo: return new[] { new Step(0.7f, "sfx_StaffLightning_charge", "sfx_weapons_lightning_enable") };
                case Cue.Ward: return new[] { new Step(0.7f, "sfx_land_water", "sfx_footstep_water") };
            }

            return new Step[0];
        }

        /// <summary>
        /// Returns early when there is no RPC instance yet or when this instance already has the
        /// handler. The handler ignores the sender id, turns the int back into a Cue and calls
        /// Show.
        /// </summary>
        internal static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance)
            {
                return;
            }

            ZRoutedRpc.instance.Register<int, Vector3, Vector3, float>(Rpc,
                (long sender, int cue, Vector3 at, Vector3 other, float size) =>
                    Show((Cue)cue, at, other, size));
            registered = ZRoutedRpc.instance;
        }

        /// <summary>
        /// Registers first, then routes the cue with target 0. When there is no RPC instance, it
        /// shows the cue on this machine only. other defaults to the zero vector and size to 1.
        /// </summary>
        public static void Play(Cue cue, Vector3 at, Vector3 other = default(Vector3), float size = 1f)
        {
            Register();

            if (ZRoutedRpc.instance != null)
            {
                // Argument order and types must match Register's generic parameters (int, Vector3,
                // Vector3, float), which is why the cue is sent as an int.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, new object[] { (int)cue, at, other, size });
            }
            else
            {
                Show(cue, at, other, size);
            }
        }

        /// <summary>
        /// Does nothing on a headless instance or for an out-of-range cue. After the range and
        /// repeat filters it draws the cue-specific visuals, then at most one Vanilla hit prefab,
        /// then one sound per ladder step, recording each into the cue's Seen set.
        /// </summary>
        private static void Show(Cue cue, Vector3 at, Vector3 other, float size)
        {
            if ((int)cue < 0 || (int)cue >= (int)Cue.Count || Env.Headless)
            {
                return;
            }

            // Только рядом с камерой.
            GameCamera camera = GameCamera.instance;
            // Effects farther from the camera than the tunable range are skipped entirely. With no
            // camera, the check is skipped and the effect plays.
            float range = Tunables.Of("fx.audible");
            if (camera != null &&
                (camera.transform.position - at).sqrMagnitude > range * range)
            {
                return;
            }

            // Тот же вид в том же месте не повторяется чаще заданного промежутка.
            int index = (int)cue;
            // The gap is at least 0.12 s whatever the tunable says. Example with gap 0.12: a Bolt
            // at (0,0,0) and another 0.05 s later at (0.5,0,0) is dropped, because its squared
            // distance is 0.25, below 1. One at (2,0,0) plays and becomes the new reference.
            float gap = Mathf.Max(0.12f, Tunables.Of("fx.repeat"));
            if (Time.time - lastAt[index] < gap &&
                (lastPos[index] - at).sqrMagnitude < 1f)
            {
                return;
            }
            // Only accepted calls move the reference time and place, so a stream of rejected
            // repeats does not stretch the block.
            lastAt[index] = Time.time;
            lastPos[index] = at;
            Shown[index]++;

            Trace h;
            h.seen = Seen[index];

            // size is clamped to 0.3..3 before it scales any radius. Example: size 5 gives grow 3,
            // so Bolt's flash radius becomes 0.32 * 3 = 0.96, while size 0.1 gives 0.32 * 0.3 =
            // 0.096.
            float grow = Mathf.Clamp(size, 0.3f, 3f);
            Vector3 up = Vector3.up;
            Vector3 away = other - at;
            // dir falls back to up when other lies within 0.01 units of at, so later offsets and
            // LookRotation never receive a zero vector.
            Vector3 dir = away.sqrMagnitude > 0.0001f ? away.normalized : up;

            // Flash and Pulse record their own names into Seen. Every other helper's name is added
            // by hand after its call.
            switch (cue)
            {
                case Cue.CloudForm:
                    RainEdge(Ground(at), grow, 1f);
                    Pulse(Ground(at) + up * 0.05f, Wet, grow, 0.9f, ref h);
                    h.seen.Add("PT_StormRain");
                    break;
                case Cue.ReachFull:
                    RainEdge(Ground(at), grow, 1.3f);
                    Pulse(Ground(at) + up * 0.05f, WetLight, grow, 0.8f, ref h);
                    h.seen.Add("PT_StormRain");
                    break;
                case Cue.Bolt:
                    Vector3 floor = Ground(at);
                    // The bolt from other down to at is drawn only when the two points are more
                    // than 0.5 units apart. The flash, ground ring and scorch play either way.
                    if (away.sqrMagnitude > 0.25f)
                    {
                        Strike(other, at, 1f);
                        h.seen.Add("PT_SmiteBolt");
                    }
                    Flash(at, Shock, 0.32f * grow, 18, up, 4f, ref h);
                    Pulse(floor + up * 0.05f, ShockLight, 1.5f * grow, 0.45f, ref h);
                    // Scorch and the ring use the floor point, so they sit on the ground even when
                    // at is in the air.
                    Scorch(floor, 0.7f * grow);
                    h.seen.Add("PT_StormScorch");
                    break;
                case Cue.FleshArc:
                    // Three short random sparks start within half a unit of the target, each 0.9
                    // long in a random direction.
                    for (int bi = 0; bi < 3; bi++)
                    {
                        Vector3 start = at + UnityEngine.Random.insideUnitSphere * 0.5f;
                        Smite.DrawBolt(start, start + UnityEngine.Random.onUnitSphere * 0.9f,
                            ShockLight, Shock, 0.1f, 0.04f);
                    }
                    h.seen.Add("PT_SmiteBolt");
                    Flash(at, WetLight, 0.2f * grow, 12, up, 2.8f, ref h);
                    break;
                case Cue.SplitCrit:
                    // Drops a bolt onto at from about 2.4 units above it, with up to 0.4 of random
                    // offset at the top.
                    Smite.DrawBolt(at + up * 2.4f + UnityEngine.Random.insideUnitSphere * 0.4f,
                        at, ShockLight, Shock, 0.22f, 0.08f);
                    h.seen.Add("PT_SmiteBolt");
                    // The shards spray along dir, toward other, rather than straight up.
                    Flash(at, ShockLight, 0.26f * grow, 16, dir, 4.2f, ref h);
                    Pulse(at, Shock, 0.8f * grow, 0.35f, ref h);
                    break;
                case Cue.Victory:
                    Flash(at, Shock, 0.24f * grow, 14, up, 3f, ref h);
                    Flash(at, Gold, 0.1f * grow, 6, up, 1.6f, ref h);
                    // Victory draws a lighter strike from at to other with k 0.55, which gives one
                    // branch, plus a small fixed-size flash at the far end.
                    if (away.sqrMagnitude > 0.25f)
                    {
                        Strike(at, other, 0.55f);
                        h.seen.Add("PT_SmiteBolt");
                        Flash(other, ShockLight, 0.16f, 10, up, 2.2f, ref h);
                    }
                    break;
                case Cue.Echo:
                    // The particle column starts 0.9 below at, while the ring below uses the
                    // ground point.
                    Column(at, Shock, 1.6f);
                    h.seen.Add("PT_StormColumn");
                    for (int ei = 0; ei < 3; ei++)
                    {
                        Vector3 start = at + UnityEngine.Random.insideUnitSphere * 0.6f;
                        Smite.DrawBolt(start, start + UnityEngine.Random.onUnitSphere * 1.1f,
                            ShockLight, Shock, 0.12f, 0.04f);
                    }
                    h.seen.Add("PT_SmiteBolt");
                    Pulse(Ground(at) + up * 0.05f, Shock, 1.8f * grow, 0.6f, ref h);
                    break;
                case Cue.Ward:
                    // The flash is offset 0.45 along dir toward other, and the Ward hit prefab
                    // below uses the same offset.
                    Flash(at + dir * 0.45f, Wet, 0.2f * grow, 12, dir, 2f, ref h);
                    break;
            }

            // Ванильный эффект попадания: первый найденный из списка.
            Vector3 knock = up;
            Vector3 dirn = dir;
            // A name that does not resolve is skipped. But if spawning a resolved prefab returns
            // null, the loop stops and no later name is tried. Bolt places its prefab 0.1 above
            // the ground point.
            if (Vanilla.TryGetValue(cue, out (string[], float) pick))
            {
                foreach (string name in pick.Item1)
                {
                    GameObject hit = WaveFx.Resolve(name);
                    if (hit == null)
                    {
                        continue;
                    }

                    GameObject picked = Fx.Local(hit,
                        cue == Cue.Bolt ? Ground(at) + knock * 0.1f
                                        : cue == Cue.Ward ? at + dirn * 0.45f
                                        : at,
                        Quaternion.identity);
                    if (picked == null)
                    {
                        break;
                    }

                    // Scale is multiplied, so the prefab keeps its own proportions. It is
                    // destroyed after 4 s.
                    picked.transform.localScale *= pick.Item2;
                    h.seen.Add(name);
                    UnityEngine.Object.Destroy(picked, 4f);
                    break;
                }
            }

            // Sound objects spawn oriented along dir.
            Quaternion facing = dirn.sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(dirn) : Quaternion.identity;

            // Each step plays its first name that resolves. If the spawn returns null, that step
            // ends silent. The step volume multiplies the existing modifier of every ZSFX in the
            // clip, inactive children included, and the clip is destroyed after 5 s.
            foreach (Step slot in Sounds(cue))
            {
                foreach (string name in slot.Names)
                {
                    GameObject sfx = WaveFx.Resolve(name);
                    if (sfx == null)
                    {
                        continue;
                    }

                    GameObject clip = Fx.Local(sfx, at, facing);
                    if (clip == null)
                    {
                        break;
                    }

                    foreach (ZSFX zsfx in clip.GetComponentsInChildren<ZSFX>(true))
                    {
                        zsfx.SetVolumeModifier(zsfx.GetVolumeModifier() * slot.Volume);
                    }

                    h.seen.Add(name);
                    UnityEngine.Object.Destroy(clip, 5f);
                    break;
                }
            }
        }

        /// <summary>
        /// Records PT_StormFlash even when Burst returns early without a material, so Seen shows
        /// what was requested.
        /// </summary>
        private static void Flash(Vector3 at, Color col, float radius, int sparks, Vector3 aim, float speed, ref Trace h)
        {
            Burst(at, col, radius, sparks, aim, speed);
            h.seen.Add("PT_StormFlash");
        }

        /// <summary>
        /// Records PT_StormRing even when Ring.Make finds no line material.
        /// </summary>
        private static void Pulse(Vector3 at, Color col, float radius, float seconds, ref Trace h)
        {
            Ring.Make(at, col, radius, seconds);
            h.seen.Add("PT_StormRing");
        }

        /// <summary>
        /// Probes 3 units below at and lifts a hit 0.08 above the floor. Without a hit, it returns
        /// at unchanged.
        /// </summary>
        private static Vector3 FloorUnder(Vector3 at)
        {
            float floor;
            return Floor.Below(at, 3f, out floor) ? new Vector3(at.x, floor + 0.08f, at.z) : at;
        }

        /// <summary>
        /// Starts the probe 0.2 above at and searches 12 units down, placing a hit 0.03 above the
        /// floor. Without a hit, it returns at unchanged.
        /// </summary>
        private static Vector3 Ground(Vector3 at)
        {
            float floor;
            return Floor.Below(at + Vector3.up * 0.2f, 12f, out floor)
                ? new Vector3(at.x, floor + 0.03f, at.z) : at;
        }

        /// <summary>
        /// Layers three bolts along the same path, from a wide faint outer glow through a mid layer
        /// to a thin bright core, with all widths scaled by k. Side branches are added afterwards.
        /// </summary>
        private static void Strike(Vector3 from, Vector3 to, float k)
        {
            Smite.DrawBolt(from, to,
                new Color(Shock.r, Shock.g, Shock.b, 0.35f),
                new Color(Shock.r, Shock.g, Shock.b, 0.2f),
                0.9f * k, 0.4f * k);
            Smite.DrawBolt(from, to,
                new Color(0.62f, 0.72f, 1f, 1f),
                new Color(Shock.r, Shock.g, Shock.b, 0.9f),
                0.42f * k, 0.16f * k);
            Smite.DrawBolt(from, to, ShockLight,
                new Color(ShockLight.r, ShockLight.g, ShockLight.b, 0.9f),
                0.16f * k, 0.06f * k);

            // боковые ветви от середины разряда
            int branches = k >= 0.9f ? 3 : 1;
            // k 1 (Bolt) gives three branches and 0.55 (Victory) one. Each branch starts 25 to 70
            // percent along the path with up to 0.4 of jitter, heads roughly along the bolt with
            // strong random spread, and runs 1.2 to 2.6 units times k.
            for (int b = 0; b < branches; b++)
            {
                Vector3 join = Vector3.Lerp(from, to, UnityEngine.Random.Range(0.25f, 0.7f))
                    + UnityEngine.Random.insideUnitSphere * 0.4f;
                Vector3 aside = (to - from).normalized + UnityEngine.Random.insideUnitSphere * 0.9f;
                Smite.DrawBolt(join, join + aside.normalized * UnityEngine.Random.Range(1.2f, 2.6f) * k,
                    new Color(0.62f, 0.72f, 1f, 0.85f),
                    new Color(Shock.r, Shock.g, Shock.b, 0.3f), 0.14f * k, 0.03f);
            }
        }

        /// <summary>
        /// Returns the cached material once it has been built. If neither shader is found it
        /// returns the Glow material without caching it, so the shader search repeats on the next
        /// call.
        /// </summary>
        private static Material Soft()
        {
            if (soft != null)
            {
                return soft;
            }

            Shader shader = GameShaders.Find(new string[] { "Legacy Shaders/Particles/Alpha Blended", "Sprites/Default" });
            if (shader == null)
            {
                return InfusionLook.Glow();
            }
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "PT_StormSoft" };
            texture.wrapMode = TextureWrapMode.Clamp;
            softTex = texture;
            Color32[] pixels = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // Maps each pixel centre into -1..1 space. Alpha is a smoothstep of 1 minus
                    // the distance from the centre, so it is near 255 at the middle and 0 at
                    // distance 1 or more. Example: corner pixel (0,0) has dx = dy ≈ -0.97, a
                    // distance of about 1.37, so alpha 0.
                    float dx = ((x + 0.5f) / 32f) * 2f - 1f;
                    float dy = ((y + 0.5f) / 32f) * 2f - 1f;
                    float fade = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    fade = fade * fade * (3f - 2f * fade);
                    pixels[y * 32 + x] = new Color32(255, 255, 255, (byte)(fade * 255f));
                }
            }

            softTex.SetPixels32(pixels);
            // Uploads the pixels to the GPU and marks the texture no longer readable, so its
            // pixels cannot be read back afterwards.
            softTex.Apply(false, true);
            UnityEngine.Object.DontDestroyOnLoad(softTex);

            // Queue 3000 is Unity's transparent queue, so these particles draw after opaque
            // geometry.
            soft = new Material(shader)
            {
                name = "PT_StormSoft",
                mainTexture = softTex,
                renderQueue = 3000
            };
            UnityEngine.Object.DontDestroyOnLoad(soft);
            return soft;
        }

        /// <summary>Мягкий дождь по кругу заданного радиуса.</summary>
        internal static void RainEdge(Vector3 ground, float radius, float strength)
        {
            // Does nothing without a material or for radii of 0.2 or less.
            Material mat = Soft();
            if (mat == null || radius <= 0.2f)
            {
                return;
            }

            GameObject go = new GameObject("PT_StormRain");
            // The emitter sits 2.6 above the ground and is turned 90 degrees about X, so particles
            // fire downward from a horizontal circle.
            go.transform.position = ground + Vector3.up * 2.6f;
            go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped right after creation so that duration and the other main-module settings can
            // be changed before the first Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.duration = 0.6f;
            main.playOnAwake = false;
            main.startLifetime = 0.45f;
            main.startSpeed = 6f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.05f);
            // Alpha scales with strength clamped to 0..1. The Edge patch's 0.7 gives 0.55 * 0.7 =
            // 0.385.
            main.startColor = new Color(WetLight.r, WetLight.g, WetLight.b, 0.55f * Mathf.Clamp01(strength));
            // The particle count scales with radius and strength within 30..260. Radius 1.5 with
            // strength 1 gives 21, raised to 30. Radius 3 with strength 1.3 gives 54.6, rounded to
            // 55. The rate spreads that count over the 0.6 s duration.
            int count = Mathf.Clamp(Mathf.RoundToInt(radius * 14f * strength), 30, 260);
            main.maxParticles = count;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 0.6f;

            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = new ParticleSystem.MinMaxCurve(count / 0.6f);

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            // Only the outer 8 percent of the circle emits, which makes a ring of rain at the edge
            // rather than a filled disc.
            shape.radiusThickness = 0.08f;

            ParticleSystem.ColorOverLifetimeModule overLife = ps.colorOverLifetime;
            overLife.enabled = true;
            Gradient rain = new Gradient();
            rain.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f),
                        new GradientAlphaKey(0.6f, 1f) });
            overLife.color = new ParticleSystem.MinMaxGradient(rain);

            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.06f;
            renderer.lengthScale = 3f;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sharedMaterial = mat;

            ps.Play();
            // The object outlives 0.6 s of emission plus 0.45 s of particle life before it is
            // destroyed.
            UnityEngine.Object.Destroy(go, 1.6f);
        }

        /// <summary>Тёмное пятно на земле в месте удара: одна неподвижная частица,
        /// которая растворяется за ~4 с.</summary>
        private static void Scorch(Vector3 ground, float radius)
        {
            // Uses the same soft material as the rain and skips the mark without it.
            Material mat = Soft();
            if (mat == null)
            {
                return;
            }

            GameObject go = new GameObject("PT_StormScorch");
            go.transform.position = ground + Vector3.up * 0.04f;

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.duration = 0.1f;
            main.playOnAwake = false;
            main.startLifetime = 4f;
            main.startSpeed = 0f;
            // The mark's diameter is twice the radius, and each mark gets a random spin. Bolt
            // passes 0.7 * grow, so grow 1 gives a 1.4-wide mark.
            main.startSize = radius * 2f;
            main.maxParticles = 1;
            main.startRotation = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            main.startColor = new Color(0.08f, 0.07f, 0.09f, 0.55f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            // A zero rate plus a single burst at time zero yields exactly one particle.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = false;

            ParticleSystem.ColorOverLifetimeModule overLife = ps.colorOverLifetime;
            overLife.enabled = true;
            Gradient opacity = new Gradient();
            // Opacity holds near full until about 60 percent of the 4 s life, then fades to zero,
            // before the object is destroyed at 4.5 s.
            opacity.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.6f),
                        new GradientAlphaKey(0f, 1f) });
            overLife.color = new ParticleSystem.MinMaxGradient(opacity);

            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sharedMaterial = mat;

            ps.Play();
            UnityEngine.Object.Destroy(go, 4.5f);
        }

        /// <summary>Столб частиц, поднимающихся вверх от места.</summary>
        private static void Column(Vector3 at, Color col, float height)
        {
            // Uses the Glow material rather than the soft one and skips the column without it.
            Material mat = InfusionLook.Glow();
            if (mat == null)
            {
                return;
            }

            GameObject go = new GameObject("PT_StormColumn");
            go.transform.position = at + Vector3.down * 0.9f;
            // Turned -90 degrees about X so particles rise from a horizontal circle.
            go.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.duration = 0.4f;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.8f);
            // Speed scales with height: Echo passes 1.6, giving 2.24 to 3.84 units per second.
            main.startSpeed = new ParticleSystem.MinMaxCurve(height * 1.4f, height * 2.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.09f);
            main.startColor = new Color(col.r, col.g, col.b, 1f);

            main.maxParticles = 40;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule em = ps.emission;
            // 90 per second over the 0.4 s duration makes about 36 particles, inside the cap of
            // 40.
            em.rateOverTime = new ParticleSystem.MinMaxCurve(90f);

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.6f;
            shape.radiusThickness = 0.2f;

            ParticleSystem.ColorOverLifetimeModule overLife = ps.colorOverLifetime;
            overLife.enabled = true;
            Gradient fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            overLife.color = new ParticleSystem.MinMaxGradient(fade);

            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.1f;
            renderer.lengthScale = 2.5f;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sharedMaterial = mat;

            ps.Play();
            UnityEngine.Object.Destroy(go, 1.6f);
        }

        /// <summary>Вспышка разряда: осколки, яркое ядро и короткий свет.</summary>
        private static void Burst(Vector3 at, Color col, float radius, int sparks, Vector3 aim, float speed)
        {
            // Builds shards, a shrinking core and a point light under one object, so destroying
            // that object after 1 s removes all three.
            Material mat = InfusionLook.Glow();
            if (mat == null)
            {
                return;
            }

            GameObject go = new GameObject("PT_StormFlash");
            go.transform.position = at;
            // aim is used as the cone's forward direction, with up as the fallback for a zero
            // vector.
            go.transform.rotation = Quaternion.LookRotation(aim.sqrMagnitude > 0.0001f ? aim : Vector3.up);

            Gradient fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });

            // осколки: вытянутые полоски, которые разлетаются конусом и гаснут
            ParticleSystem shards = go.AddComponent<ParticleSystem>();
            shards.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule sm = shards.main;
            sm.loop = false;
            sm.duration = 0.1f;
            sm.playOnAwake = false;
            sm.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
            // Shard speed ranges from half of speed to the full value, so Bolt's 4 gives 2 to 4
            // units per second.
            sm.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.5f, speed);
            sm.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.12f);
            sm.startColor = new Color(col.r, col.g, col.b, 1f);
            sm.gravityModifier = 0.3f;

            // The cap is one above the burst size, so the whole burst always fits. The burst is at
            // least one shard and is cast to short for Burst's count.
            sm.maxParticles = sparks + 1;
            sm.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule sem = shards.emission;
            sem.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            sem.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Max(1, sparks)) });

            ParticleSystem.ShapeModule sshape = shards.shape;
            sshape.enabled = true;
            sshape.shapeType = ParticleSystemShapeType.Cone;
            sshape.angle = 50f;
            sshape.radius = 0.02f;

            ParticleSystem.ColorOverLifetimeModule slife = shards.colorOverLifetime;
            slife.enabled = true;
            slife.color = new ParticleSystem.MinMaxGradient(fade);

            ParticleSystemRenderer srend = go.GetComponent<ParticleSystemRenderer>();
            srend.renderMode = ParticleSystemRenderMode.Stretch;
            srend.velocityScale = 0.08f;
            srend.lengthScale = 2.5f;
            srend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            srend.receiveShadows = false;
            srend.sharedMaterial = mat;
            shards.Play();

            // ядро: одна сжимающаяся частица
            GameObject core = new GameObject("PT_StormCore");
            // The core and light are children of the flash object, with local position kept at
            // zero.
            core.transform.SetParent(go.transform, false);
            ParticleSystem disc = core.AddComponent<ParticleSystem>();
            disc.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule cm = disc.main;
            cm.loop = false;
            cm.duration = 0.1f;
            cm.playOnAwake = false;
            cm.startLifetime = 0.32f;
            cm.startSpeed = 0f;
            // Core size is seven times the radius: Bolt at grow 1 gives 0.32 * 7 = 2.24, shrinking
            // linearly to 20 percent over 0.32 s while it fades.
            cm.startSize = radius * 7f;
            cm.maxParticles = 1;
            cm.startColor = new Color(col.r, col.g, col.b, 0.75f);

            cm.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule cem = disc.emission;
            cem.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            cem.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });

            ParticleSystem.ShapeModule cshape = disc.shape;
            cshape.enabled = false;

            ParticleSystem.SizeOverLifetimeModule csize = disc.sizeOverLifetime;
            csize.enabled = true;
            csize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));

            ParticleSystem.ColorOverLifetimeModule clife = disc.colorOverLifetime;
            clife.enabled = true;
            clife.color = new ParticleSystem.MinMaxGradient(fade);

            ParticleSystemRenderer crend = core.GetComponent<ParticleSystemRenderer>();
            crend.renderMode = ParticleSystemRenderMode.Billboard;
            crend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            crend.receiveShadows = false;
            crend.sharedMaterial = mat;
            disc.Play();

            // короткий угасающий свет
            GameObject lightGo = new GameObject("PT_StormLight");
            lightGo.transform.SetParent(go.transform, false);
            Light bloom = lightGo.AddComponent<Light>();
            bloom.type = LightType.Point;
            bloom.shadows = LightShadows.None;
            bloom.color = col;
            // Range is 14 times the radius clamped to 2..8. Bolt at grow 1 gives 4.48, and
            // Victory's gold flash at 0.1 gives 1.4, raised to 2.
            bloom.range = Mathf.Clamp(radius * 14f, 2f, 8f);
            bloom.intensity = 2.4f;
            // The light dims to zero over 0.3 s, well before the parent is destroyed.
            lightGo.AddComponent<Fade>().Set(bloom, 0.3f);

            UnityEngine.Object.Destroy(go, 1f);
        }

        /// <summary>Край дождя вокруг игрока, пока он в облике облака.</summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Edge
        {
            /// <summary>
            /// Harmony applies a patch only when Prepare returns true, and here it always does.
            /// </summary>
            private static bool Prepare() { return true; }

            /// <summary>
            /// Runs after every Player.Update for every player object, not just the local one, and
            /// skips headless instances.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (Env.Headless || __instance == null)
                {
                    return;
                }

                try
                {
                    if (!StormLord.CloudOf(__instance))
                    {
                        // Leaving cloud form drops the throttle entry, so the next cloud form
                        // shows rain on its first frame.
                        edgeNext.Remove(__instance);
                        return;
                    }

                    float next;
                    if (edgeNext.TryGetValue(__instance, out next) && Time.time < next)
                    {
                        return;
                    }

                    // The throttle is set before the strength and distance checks, so a skipped
                    // frame still waits the full 1.1 s.
                    edgeNext[__instance] = Time.time + 1.1f;

                    // Above 32 tracked players the whole map is cleared, which resets every
                    // throttle at once instead of letting the map keep growing.
                    if (edgeNext.Count > 32)
                    {
                        edgeNext.Clear();
                    }

                    // The declared value becomes the rain radius and the strength is fixed at 0.7.
                    // Zero or negative values, or players more than 60 units from the camera (3600
                    // is 60 squared), get no rain.
                    float strength = AirRain.Declared(__instance);
                    GameCamera camera = GameCamera.instance;

                    if (strength <= 0f || (camera != null &&
                        (camera.transform.position - __instance.transform.position).sqrMagnitude > 3600f))
                    {
                        return;
                    }

                    RainEdge(Ground(__instance.transform.position), strength, 0.7f);
                }
                catch (Exception e)
                {
                    // Any exception is reported and swallowed, so one failing player does not
                    // break the Update postfix for others.
                    Guard.Report("повелитель бури: край дождя", e);
                }
            }
        }

        /// <summary>Гасит свет вспышки за заданное время.</summary>
        private sealed class Fade : MonoBehaviour
        {
            /// <summary>
            /// Start intensity, spawn time and duration, all set once by Set right after the
            /// component is added.
            /// </summary>
            private Light light;
            private float from;
            private float born;
            private float life;

            public void Set(Light l, float seconds)
            {
                light = l;
                from = l.intensity;
                born = Time.time;
                life = seconds;
            }

            /// <summary>
            /// Intensity falls linearly to zero and then stays there. With life 0.3, at 0.15 s it
            /// is half of from. Until Set runs, light is null and nothing changes.
            /// </summary>
            private void Update()
            {
                if (light != null)
                {
                    light.intensity = from * Mathf.Clamp01(1f - (Time.time - born) / life);
                }
            }
        }

        /// <summary>
        /// Кольцо, которое расходится наружу и гаснет: LineRenderer в мировых
        /// координатах, 64 точки.
        /// </summary>
        private sealed class Ring : MonoBehaviour
        {
            /// <summary>
            /// Per-ring settings written by Make before the first Tick.
            /// </summary>
            private LineRenderer line;
            private Color col;
            private float radius;
            private float born;
            private float life;
            private Vector3 centre;

            private const int Points = 64;

            /// <summary>
            /// Shared by every ring and built once by LineMat.
            /// </summary>
            private static Material lineMat;

            /// <summary>
            /// Copies the Glow material and gives it a 4x32 texture whose brightness fades across
            /// the strip's width. Returns null without Glow, and Make then skips the ring.
            /// </summary>
            private static Material LineMat()
            {
                if (lineMat != null)
                {
                    return lineMat;
                }

                Material white = InfusionLook.Glow();
                if (white == null)
                {
                    return null;
                }

                // мягкий поперечный спад яркости линии
                Texture2D texture = new Texture2D(4, 32, TextureFormat.RGBA32, false)
                {
                    name = "PT_StormLine"
                };
                texture.wrapMode = TextureWrapMode.Clamp;
                Color32[] pixels = new Color32[4 * 32];
                for (int y = 0; y < 32; y++)
                {
                    // dist is near 0 at the middle rows and near 1 at the first and last.
                    // Smoothstep of 1 minus dist gives about 255 in the middle and about 0 at the
                    // edges, and RGB is set equal to alpha.
                    float dist = Mathf.Abs(((y + 0.5f) / 32f) * 2f - 1f);
                    float fade = Mathf.Clamp01(1f - dist);
                    fade = fade * fade * (3f - 2f * fade);
                    byte alpha = (byte)(fade * 255f);
                    for (int x = 0; x < 4; x++)
                    {
                        pixels[y * 4 + x] = new Color32(alpha, alpha, alpha, alpha);
                    }
                }

                texture.SetPixels32(pixels);
                texture.Apply(false, true);
                UnityEngine.Object.DontDestroyOnLoad(texture);

                lineMat = new Material(white)
                {
                    name = "PT_StormLine",
                    mainTexture = texture
                };

                // The texture is also set on whichever of these properties the shader has, so it
                // shows whether the shader reads _MainTex or _BaseMap.
                foreach (string slot in new[] { "_MainTex", "_BaseMap" })
                {
                    if (lineMat.HasProperty(slot))
                    {
                        lineMat.SetTexture(slot, texture);
                    }
                }

                UnityEngine.Object.DontDestroyOnLoad(lineMat);
                return lineMat;
            }

            public static void Make(Vector3 at, Color c, float r, float seconds)
            {
                Material mat = LineMat();
                if (mat == null)
                {
                    return;
                }

                GameObject go = new GameObject("PT_StormRing");
                Ring ring = go.AddComponent<Ring>();

                LineRenderer line = go.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                line.loop = true;
                line.positionCount = Points;
                line.alignment = LineAlignment.View;
                // Width grows with radius within 0.1..0.22. Bolt's ring radius of 1.5 gives 0.1 +
                // 0.0225 = 0.1225.
                line.widthMultiplier = Mathf.Clamp(0.1f + r * 0.015f, 0.1f, 0.22f);
                line.numCapVertices = 0;
                line.sharedMaterial = mat;
                line.textureMode = LineTextureMode.Stretch;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                line.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                ring.line = line;

                ring.col = c;
                ring.radius = r;
                ring.born = Time.time;
                ring.centre = at;
                // Life is at least 0.2 s, and the object is removed 0.1 s after the ring finishes.
                ring.life = Mathf.Max(0.2f, seconds);
                ring.Tick(); // первый кадр без ожидания, чтобы не показать полоску в нулевом радиусе

                UnityEngine.Object.Destroy(go, ring.life + 0.1f);
            }

            private void Update()
            {
                Tick();
            }

            private void Tick()
            {
                // Eases out from 35 percent of the radius to the full radius. Example: halfway
                // through, frac 0.5 gives eased 0.75, so r = 0.8375 of the radius and alpha = 1 -
                // 0.25 = 0.75.
                float frac = Mathf.Clamp01((Time.time - born) / life);
                float eased = 1f - (1f - frac) * (1f - frac);
                float r = Mathf.Lerp(radius * 0.35f, radius, eased);

                for (int i = 0; i < Points; i++)
                {
                    float angle = i * Mathf.PI * 2f / Points;
                    // The 64 points lie on a horizontal circle in world space around centre.
                    line.SetPosition(i, centre + new Vector3(Mathf.Cos(angle) * r, 0f, Mathf.Sin(angle) * r));
                }

                Color colour = new Color(col.r, col.g, col.b, 1f - frac * frac);
                line.startColor = colour;
                line.endColor = colour;
            }
        }

        /// <summary>
        /// Заранее подгружает звуки и эффекты при появлении своего игрока.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Prewarm
        {
            private static bool Prepare() { return true; }

            /// <summary>
            /// Runs only for the local player and not on headless instances. It registers the RPC,
            /// then collects the first resolving prefab of every sound step and every Vanilla list,
            /// the same ones Show would try first.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Env.Headless)
                {
                    return;
                }

                StormLordFx.Register();

                try
                {
                    List<GameObject> warm = new List<GameObject>();
                    for (int i = 0; i < (int)Cue.Count; i++)
                    {
                        Step[] ladder = StormLordFx.Sounds((Cue)i);
                        for (int j = 0; j < ladder.Length; j++)
                        {
                            foreach (string name in ladder[j].Names)
                            {
                                GameObject resolved = WaveFx.Resolve(name);
                                if (resolved != null)
                                {
                                    warm.Add(resolved);
                                    break;
                                }
                            }
                        }
                    }

                    foreach ((string[], float) pick in StormLordFx.Vanilla.Values)
                    {
                        foreach (string clip in pick.Item1)
                        {
                            GameObject resolved = WaveFx.Resolve(clip);
                            if (resolved != null)
                            {
                                warm.Add(resolved);
                                break;
                            }
                        }
                    }
                    // Hands the collected prefabs to Fx.Prewarm in a single call.
                    Fx.Prewarm(warm);

                    // Calls Glow ahead of the first cue.
                    InfusionLook.Glow();
                }
                catch (Exception e)
                {
                    // Failures are logged as a warning with only the message, and the spawn
                    // continues.
                    Plugin.Log?.LogWarning("[StormLordFx] prewarm: " + e.Message);
                }
            }
        }

        /// <summary>Сбрасывает регистрацию RPC при новом сетевом сеансе.</summary>
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class HookNet
        {
            private static bool Prepare() { return true; }
            /// <summary>
            /// Clearing the record means the next Register call adds the handler even to an RPC
            /// instance it saw before.
            /// </summary>
            private static void Postfix() { registered = null; }
        }

        /// <summary>Регистрирует RPC заново при старте игры.</summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class HookGame
        {
            private static bool Prepare() { return true; }
            /// <summary>
            /// Clears the record and registers at once, so cues played right after game start reach
            /// Show.
            /// </summary>
            private static void Postfix() { registered = null; Register(); }
        }
    }
}
