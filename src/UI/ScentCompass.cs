/*
 * Shows scent trails from nearby forageable pickables to the local player while the ForageSense
 * stat is active. Ensure creates a single persistent instance. Each frame Update either clears
 * everything, when the stat is missing or the HUD is covered, or rescans every 0.4 s and then runs
 * Streaks. Scan builds a distance-sorted, de-duplicated list of finds, capped at sixteen, and
 * carries over per-find state by exact position. Streaks picks the two nearest finds between 6 and
 * 50 units away. For each one it draws a stretched station connection effect when that prefab can
 * be found, and otherwise launches arched TrailRenderer streaks on random timers. The finds,
 * sources, flows and streaks collections are shared between these steps, and all are keyed by find
 * position except streaks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PassiveTree.UI
{
    /// <summary>
    /// Singleton component; only Ensure sets Instance, so do not add it to other objects by hand.
    /// </summary>
    public class ScentCompass : MonoBehaviour
    {
        /// <summary>
        /// Assigned once by Ensure; because the object survives scene loads, later Ensure calls
        /// return early.
        /// </summary>
        public static ScentCompass Instance;

        private const float IconSize = 26f;
        private const float Plate = 34f;
        private const float PointerSize = 18f;
        private const float Edge = 40f;
        private const float FarScale = 0.45f;
        private const float EdgeScale = 0.6f;
        private const float EdgeAlpha = 0.6f;
        private const float NearFade = 1.2f;
        private const float EdgeMerge = 18f;
        private const int Slots = 12;
        private const int WorldMax = 8;
        private const int EdgeMax = 4;
        private const int ScanMax = 16;
        /// <summary>
        /// Base scan radius in world units, before Blasts.AreaFactor scales it; with a factor of
        /// 1.5 the radius becomes 75.
        /// </summary>
        private const float ForageRange = 50f;

        /// <summary>
        /// Lower bound of the emitting band: a find closer than this is still kept by Scan but gets
        /// no scent.
        /// </summary>
        public const float StreakMin = 6f;
        /// <summary>
        /// Upper bound of the emitting band; finds between this and the scan radius are listed but
        /// never emit.
        /// </summary>
        public const float StreakMax = 50f;
        /// <summary>
        /// Only this many nearest in-band finds emit at the same time.
        /// </summary>
        private const int StreakSources = 2;
        /// <summary>
        /// Counts every live streak, fading ones included; at the cap a source's timer is left
        /// untouched, so it retries on the next frame.
        /// </summary>
        private const int StreakCap = 28;
        /// <summary>
        /// Used in three places: as the brightness gain in StreakLit, as the aim height above the
        /// player's feet, and as the upper bound of the random sway factor in Launch.
        /// </summary>
        private const float StreakGain = 1.3f;
        /// <summary>
        /// World units per second at a wave factor of 1; progress advances by speed divided by
        /// length, so travel time grows with distance.
        /// </summary>
        private const float StreakSpeed = 7.5f;
        private const float StreakTail = 0.85f;
        /// <summary>
        /// Base trail width, also used as the trail's minimum vertex distance.
        /// </summary>
        private const float StreakWidth = 0.04f;

        /// <summary>
        /// Built on the first Forage call from every ResourceCells box whose Id is "forage"; it is
        /// never rebuilt after that.
        /// </summary>
        private static HashSet<string> forage;
        private RectTransform root;
        private CanvasGroup rootGroup;
        /// <summary>
        /// Time.time at which Update will next run Scan.
        /// </summary>
        private float nextScan;
        private float nextSight;
        private static int sightMask;

        /// <summary>
        /// Prefab names OreOf accepts as ore, in addition to any name Veins.OfOre recognises.
        /// </summary>
        private static readonly HashSet<string> Ores = new HashSet<string>
        {
            "CopperOre", "TinOre", "IronScrap", "IronOre", "SilverOre",
            "BlackMetalScrap", "FlametalOre", "FlametalOreNew", "CopperScrap",
        };
        /// <summary>
        /// The same static list is passed to Registry.Live on every scan.
        /// </summary>
        private static readonly List<Pickable> pickBuf = new List<Pickable>();
        public static bool WorldMarks = false;
        /// <summary>
        /// When false, Streaks stops launching and drops sources and flows, but streaks already in
        /// flight still finish their paths.
        /// </summary>
        public static bool TrailOn = true;
        /// <summary>
        /// Property ids are cached once; Dress sets whichever of them a particle material has.
        /// </summary>
        private static readonly int TintId = Shader.PropertyToID("_TintColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Idempotent: it creates the holder object only when no instance exists.
        /// </summary>
        public static void Ensure()
        {
            if (Instance != null)
            {
                return;
            }
            GameObject go = new GameObject("PassiveTreeCompass");
            Object.DontDestroyOnLoad(go);
            Instance = go.AddComponent<ScentCompass>();
        }

        /// <summary>
        /// Uses the compass sprite of that name, or the named carousel sprite when UiKit.Compass
        /// returns null.
        /// </summary>
        private static Sprite Tex(string name, string fallbackCarousel)
        {
            return UiKit.Compass(name) ?? UiKit.Carousel(fallbackCarousel);
        }

        /// <summary>
        /// Returns the top centre of the combined bounds of all enabled, non-particle renderers
        /// under go; this is where scent starts. Example: renderers spanning y 10 to 11.8, centred
        /// at x 5, z 3, give (5, 11.8, 3). With no object, or no qualifying renderer, it returns
        /// half a unit above at.
        /// </summary>
        private static Vector3 TopOf(GameObject go, Vector3 at)
        {
            if (go == null)
            {
                return at + Vector3.up * 0.5f;
            }
            bool any = false;
            Bounds bounds = new Bounds(at, Vector3.zero);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                // Particle renderers are skipped, so their particles do not count toward the
                // height.
                if (r == null || !r.enabled || r is ParticleSystemRenderer)
                {
                    continue;
                }
                // The first renderer replaces the zero-size seed bounds, so the point at is not
                // itself part of the result.
                if (!any)
                {
                    bounds = r.bounds;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }
            if (!any)
            {
                return at + Vector3.up * 0.5f;
            }
            return new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
        }

        /// <summary>
        /// True only for an unpicked pickable whose item prefab name is in the forage set; a null
        /// pickable, a missing prefab or an already picked one all give false.
        /// </summary>
        private static bool Forage(Pickable p)
        {
            if (p == null || p.m_itemPrefab == null || p.m_picked)
            {
                return false;
            }
            if (forage == null)
            {
                forage = new HashSet<string>();
                foreach (ResourceCells.Box box in ResourceCells.All)
                {
                    if (box.Id == "forage")
                    {
                        foreach (string item in box.Items)
                        {
                            forage.Add(item);
                        }
                    }
                }
            }
            return forage.Contains(Utils.GetPrefabName(p.m_itemPrefab));
        }

        /// <summary>
        /// Returns the first drop, in table order, whose prefab name is a listed ore or known to
        /// Veins.OfOre. Null items are skipped, and a null table, a null drop list or no match
        /// gives null.
        /// </summary>
        internal static GameObject OreOf(DropTable t)
        {
            if (t?.m_drops == null)
            {
                return null;
            }
            foreach (DropTable.DropData drop in t.m_drops)
            {
                if (drop.m_item == null)
                {
                    continue;
                }
                string name = Utils.GetPrefabName(drop.m_item);
                if (Ores.Contains(name) || PassiveTree.RunicCraft.Veins.OfOre(name) != null)
                {
                    return drop.m_item;
                }
            }
            return null;
        }

        /// <summary>
        /// The null-conditional chain yields null when the ItemDrop component or its item data is
        /// missing.
        /// </summary>
        private static Sprite IconOf(GameObject prefab)
        {
            if (prefab == null)
            {
                return null;
            }
            return prefab.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
        }

        /// <summary>
        /// Rebuilds finds from the live pickables around the player. Per-find state from the
        /// previous scan survives only for positions that match exactly.
        /// </summary>
        private void Scan(Player p, StatSet s)
        {
            // Snapshot of the old finds keyed by position; if two old finds share a position, the
            // later one wins.
            was.Clear();
            foreach (Find f in finds)
            {
                was[f.At] = f;
            }
            finds.Clear();
            Vector3 center = p.transform.position;
            // The range scales with the player's area factor, like ForageRange.
            float area = Blasts.AreaFactor(s);
            // Without ForageSense the list stays empty; Update already returns before calling Scan
            // in that case.
            if (s.Has(Stat.ForageSense))
            {
                float range = ForageRange * area;
                foreach (Pickable pick in Registry.Live<Pickable>(Registry.Pickables, pickBuf))
                {
                    if (!Forage(pick))
                    {
                        continue;
                    }
                    float dist = Vector3.Distance(center, pick.transform.position);
                    if (dist > range)
                    {
                        continue;
                    }
                    finds.Add(new Find
                    {
                        At = pick.transform.position,
                        Icon = IconOf(pick.m_itemPrefab),
                        Kind = Utils.GetPrefabName(pick.m_itemPrefab),
                        Dist = dist,
                        Seen = true,
                        Go = pick.gameObject,
                    });
                }
            }
            // Sorting nearest first means the merge below keeps the closer of two duplicates and
            // the cap drops the farthest finds.
            finds.Sort((a, b) => a.Dist.CompareTo(b.Dist));
            for (int i = 0; i < finds.Count; i++)
            {
                // Removes any later find of the same kind within 2 units (squared distance under
                // 4) of an earlier kept one. Counting j downward keeps indices valid after
                // RemoveAt. Example: two Raspberry finds 1.5 apart have a squared distance of
                // 2.25, so the farther one is removed.
                for (int j = finds.Count - 1; j > i; j--)
                {
                    if (finds[j].Kind == finds[i].Kind && (finds[j].At - finds[i].At).sqrMagnitude < 4f)
                    {
                        finds.RemoveAt(j);
                    }
                }
            }
            // Keeps at most the 16 nearest finds.
            if (finds.Count > ScanMax)
            {
                finds.RemoveRange(ScanMax, finds.Count - ScanMax);
            }
            foreach (Find f in finds)
            {
                // Dictionary lookup uses exact Vector3 equality, so a pickable whose position
                // changes at all counts as new. TopOf therefore runs once per new position rather
                // than on every scan.
                if (was.TryGetValue(f.At, out Find old))
                {
                    f.Seen = old.Seen;
                    f.Misses = old.Misses;
                    f.Top = old.Top;
                }
                else
                {
                    f.Misses = 1;
                    f.Top = TopOf(f.Go, f.At);
                }
            }
        }

        /// <summary>
        /// True when there is no local player, the player is dead, or the inventory, menu, map,
        /// open tree window or hidden HUD is showing.
        /// </summary>
        private static bool Hidden(Player p)
        {
            if (p == null || p.IsDead() || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen())
            {
                return true;
            }
            return (TreeWindow.Instance != null && TreeWindow.Instance.gameObject.activeInHierarchy && TreeWindow.IsOpen) || UiKit.HudHidden();
        }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            StatSet stats = Progress.Current?.Stats;
            // Any of these conditions tears down streaks, sources and flows immediately, not only
            // new launches.
            if (stats == null || !stats.Has(Stat.ForageSense) || Hidden(p))
            {
                ClearStreaks();
                return;
            }
            // Scanning is throttled to every 0.4 s, while Streaks runs every frame using the
            // distances from the last scan.
            if (Time.time >= nextScan)
            {
                nextScan = Time.time + 0.4f;
                Scan(p, stats);
            }
            Streaks(p);
        }

        /// <summary>
        /// Brightness comes from the plugin config, or 0.5 when that entry is missing; the setter
        /// clamps to 0..1 and does nothing without the entry.
        /// </summary>
        public static float StreakAlpha { get => Plugin.ScentBrightness != null ? Plugin.ScentBrightness.Value : 0.5f;
            set { if (Plugin.ScentBrightness != null) Plugin.ScentBrightness.Value = Mathf.Clamp01(value); } }

        /// <summary>
        /// Example: alpha 0.5 with a DayBoost of 1 gives 0.65; alpha 0.8 gives 1.04, which is
        /// clamped to 1.
        /// </summary>
        static float StreakLit => Mathf.Clamp01(StreakAlpha * StreakGain * Tracks.DayBoost);

        /// <summary>
        /// Picks the emitting sources, keeps their flows or launches streaks, removes stale sources
        /// and flows, then moves every live streak toward the player's chest.
        /// </summary>
        void Streaks(Player p)
        {
            bool on = TrailOn && p != null && StreakAlpha > 0.01f;
            // The aim point is 1.3 units above the player's position.
            Vector3 chest = p != null ? p.transform.position + Vector3.up * StreakGain : Vector3.zero;

            if (on)
            {
                // Only finds inside the 6..50 band qualify; they are re-sorted nearest first, and
                // the first two become this frame's sources.
                List<Find> near = new List<Find>();
                foreach (Find f in finds)
                {
                    if (f.Dist >= StreakMin && f.Dist <= StreakMax)
                    {
                        near.Add(f);
                    }
                }
                near.Sort((a, b) => a.Dist.CompareTo(b.Dist));

                // Positions of this frame's sources; any source or flow missing from this set is
                // removed after the loop.
                HashSet<Vector3> live = new HashSet<Vector3>();
                for (int i = 0; i < near.Count && i < StreakSources; i++)
                {
                    Find f = near[i];
                    live.Add(f.At);
                    // When Flow returns true (the effect is drawn, or the find is too close to
                    // draw), no streak is launched for this find.
                    if (Flow(f, chest))
                    {
                        continue;
                    }
                    if (!sources.TryGetValue(f.At, out Source src))
                    {
                        // A new source waits a random 0 to 0.4 s, which staggers the first
                        // launches of the two sources.
                        src = sources[f.At] = new Source { Next = Time.time + UnityEngine.Random.Range(0f, 0.4f) };
                    }
                    if (Time.time < src.Next)
                    {
                        continue;
                    }
                    if (streaks.Count >= StreakCap)
                    {
                        continue;
                    }
                    Launch(f, chest);
                    // After a normal launch the source rests 1.6 to 3 s and, with 8% chance, arms
                    // a gust. The launch after that rest then comes back only 0.25 to 0.4 s later,
                    // so a gust produces a close pair of streaks.
                    if (src.Gust > 0)
                    {
                        src.Gust--;
                        src.Next = Time.time + UnityEngine.Random.Range(0.25f, 0.4f);
                    }
                    else
                    {
                        src.Next = Time.time + UnityEngine.Random.Range(1.6f, 3.0f);
                        if (UnityEngine.Random.value < 0.08f)
                        {
                            src.Gust = 1;
                        }
                    }
                }
                // Keys are collected first because a Dictionary cannot be modified while its keys
                // are being enumerated.
                List<Vector3> gone = new List<Vector3>();
                foreach (Vector3 at in sources.Keys)
                {
                    if (!live.Contains(at))
                    {
                        gone.Add(at);
                    }
                }
                foreach (Vector3 at in gone)
                {
                    sources.Remove(at);
                }
                ClearFlows(live);
            }
            else
            {
                sources.Clear();
                ClearFlows(null);
            }

            float step = Time.deltaTime;
            // Counts down so RemoveAt does not shift the streaks not yet visited.
            for (int i = streaks.Count - 1; i >= 0; i--)
            {
                Streak s = streaks[i];
                // A Streak whose object is already destroyed is dropped from the list.
                if (s.Go == null)
                {
                    streaks.RemoveAt(i);
                    continue;
                }
                // A finished streak is kept until its trail has faded at DieAt, and only then
                // destroyed.
                if (s.Done)
                {
                    if (Time.time >= s.DieAt)
                    {
                        UnityEngine.Object.Destroy(s.Go);
                        streaks.RemoveAt(i);
                    }
                    continue;
                }
                // The target follows the player's current chest each frame. Len is recomputed from
                // that target with a floor of 1, so the division below never uses a tiny length.
                Vector3 along = chest - s.From;
                s.Len = Mathf.Max(1f, along.magnitude);
                // The speed factor is 0.55 at both ends and 1.15 at mid-path. Example: 20 units
                // away, at mid-path, at 60 fps, S grows by 7.5 × 1.15 × (1/60) / 20 ≈ 0.0072 per
                // frame.
                float wave = Mathf.Lerp(0.55f, 1.15f, Mathf.Sin(Mathf.Clamp01(s.S) * Mathf.PI));
                s.S += StreakSpeed * wave * step / s.Len;
                float t = Mathf.Clamp01(s.S);
                Vector3 flat = new Vector3(along.x, 0f, along.z);
                // This is the horizontal perpendicular to the path; it falls back to world right
                // when the player is almost straight above the source.
                Vector3 sideways = flat.sqrMagnitude > 0.0001f ? Vector3.Cross(Vector3.up, flat.normalized) : Vector3.right;
                // Arch is 0 at both ends and 1 at the middle, so lift and noise vanish at the
                // source and at the chest.
                float arch = Mathf.Sin(t * Mathf.PI);
                // волна настоящая шумом живая у каждой по-своему
                float t0 = Time.time * 0.9f + s.Seed;
                // Seeded Perlin noise gives each streak its own drift: sideways by about ±Sway and
                // up or down by about ±0.3, both scaled by arch.
                float side = (Mathf.PerlinNoise(s.Seed, t0) - 0.5f) * 2f * s.Sway * arch;
                float rise = (Mathf.PerlinNoise(t0, s.Seed * 1.7f) - 0.5f) * 0.6f * arch;
                s.Go.transform.position = s.From + along * t + Vector3.up * (s.Arc * arch + rise) + sideways * side;
                // Width ramps up from 0.3 to full by t ≈ 0.042 and shrinks over the last quarter
                // of the path. Example: at t = 0.9 the factor is (0.1 / 0.25) × 1 = 0.4.
                float fade = Mathf.Clamp01((1f - t) / 0.25f) * Mathf.Clamp01(t / 0.06f + 0.3f);
                s.Tail.widthMultiplier = StreakWidth * fade;
                // On arrival the trail stops emitting, and the object lives for the trail's own
                // time so the existing tail fades out.
                if (t >= 1f)
                {
                    s.Done = true;
                    s.Tail.emitting = false;
                    s.DieAt = Time.time + s.Tail.time;
                }
            }
        }

        /// <summary>
        /// Creates one TrailRenderer object near the find's Top, tinted by kind and brightness, and
        /// registers it as a Streak with a randomised arc and sway.
        /// </summary>
        void Launch(Find f, Vector3 chest)
        {
            GameObject g = new GameObject("PT_ScentStreak");
            // The start point is 0.15 above Top, jittered inside a 0.35-unit sphere.
            Vector3 from = f.Top + Vector3.up * 0.15f + UnityEngine.Random.insideUnitSphere * 0.35f;
            g.transform.position = from;
            TrailRenderer tr = g.AddComponent<TrailRenderer>();
            // 0.85 × a random value in 0.85..1.2 gives about 0.72 to 1.02 s; this also sets how
            // long a Done streak lingers.
            tr.time = StreakTail * UnityEngine.Random.Range(StreakTail, NearFade);
            tr.minVertexDistance = StreakWidth;
            tr.numCapVertices = 3;
            tr.numCornerVertices = 2;
            tr.alignment = LineAlignment.View;
            tr.textureMode = LineTextureMode.Stretch;
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tr.receiveShadows = false;
            tr.widthCurve = new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(0.15f, 0.8f), new Keyframe(1f, 0f));
            // Starts invisible; Streaks sets the width each frame from its fade factor.
            tr.widthMultiplier = 0f;
            tr.sharedMaterial = StreakMaterial();
            // The colour scale saturates early: StreakLit 0.2 gives 0.5, and anything from 0.4
            // upward gives full colour.
            float vis = Mathf.Clamp01(StreakLit * 2.5f);
            Color c = ColorOf(f.Kind) * vis;
            c.a = 1f;
            // The head of the trail is tinted 20% toward white.
            Color pale = Color.Lerp(c, Color.white * vis, 0.2f);
            pale.a = 1f;
            Gradient grad = new Gradient();
            // Opacity is StreakLit at the head, half that at 0.4, and zero at the tail end.
            grad.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(pale, 0f),
                    new GradientColorKey(c, 0.35f),
                    new GradientColorKey(c, 1f),
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(StreakLit, 0f),
                    new GradientAlphaKey(StreakLit * 0.5f, 0.4f),
                    new GradientAlphaKey(0f, 1f),
                });
            tr.colorGradient = grad;
            // Example for len 20: Arc is 2.4 × 0.7..1.2 (1.68 to 2.88) and Sway is 1.2 × 0.6..1.3
            // (0.72 to 1.56).
            float len = Vector3.Distance(from, chest);
            streaks.Add(new Streak { Go = g, Tail = tr, From = from, Len = len,
                Seed = UnityEngine.Random.Range(0f, 100f),
                Arc = Mathf.Clamp(len * 0.12f, 0.6f, 3.5f) * UnityEngine.Random.Range(0.7f, NearFade),
                Sway = Mathf.Clamp(len * 0.06f, 0.4f, 2f) * UnityEngine.Random.Range(0.6f, StreakGain) });
        }

        static GameObject connFx;
        /// <summary>
        /// Set after the first search, so a failed search is not repeated and connFx stays null.
        /// </summary>
        static bool connLooked;

        /// <summary>
        /// Takes the connection prefab of the first StationExtension that FindObjectsOfTypeAll
        /// returns with one set, including inactive objects and assets; the result is cached in
        /// statics.
        /// </summary>
        static GameObject Conn()
        {
            if (connFx != null || connLooked)
            {
                return connFx;
            }
            connLooked = true;
            foreach (StationExtension ext in Resources.FindObjectsOfTypeAll<StationExtension>())
            {
                if (ext != null && ext.m_connectionPrefab != null)
                {
                    connFx = ext.m_connectionPrefab;
                    break;
                }
            }
            Plugin.Log?.LogInfo("[Запах] эффект связи: " + (connFx != null ? connFx.name : "не найден, идут свои следы"));
            return connFx;
        }

        /// <summary>
        /// Keeps one connection effect per find position, stretched from just above Top to the
        /// chest. It returns false when there is no prefab or instancing gives null, so Streaks
        /// falls back to trail streaks.
        /// </summary>
        bool Flow(Find f, Vector3 chest)
        {
            GameObject fx = Conn();
            if (fx == null)
            {
                return false;
            }
            Vector3 from = f.Top + Vector3.up * 0.1f;
            Vector3 along = chest - from;
            // Within 1 unit nothing is drawn, but true is still returned, which suppresses streaks
            // for this find.
            if (along.sqrMagnitude < 1f)
            {
                return true;
            }
            Quaternion facing = Quaternion.LookRotation(along.normalized);
            GameObject g;
            // Reuses the stored instance, or creates a new one when none exists or the stored one
            // was destroyed.
            if (!flows.TryGetValue(f.At, out g) || g == null)
            {
                g = Fx.Local(fx, from, facing, null);
                if (g == null)
                {
                    return false;
                }
                // Dress runs only on creation, so later brightness changes affect only new
                // instances.
                Dress(g, ColorOf(f.Kind));
                flows[f.At] = g;
            }
            g.transform.position = from;
            g.transform.rotation = facing;
            // Local z is scaled by the distance, stretching the effect along its facing direction.
            g.transform.localScale = new Vector3(1f, 1f, along.magnitude);
            FlowRate gate = g.GetComponent<FlowRate>();
            gate?.Stretch(along.magnitude);
            return true;
        }

        /// <summary>
        /// Recolours and dims a freshly made effect instance, turns off its sound and lights, and
        /// attaches FlowRate. It must run only once per instance because it multiplies the prefab's
        /// existing values.
        /// </summary>
        static void Dress(GameObject go, Color kind)
        {
            float lit = StreakLit;
            Color c = new Color(kind.r, kind.g, kind.b, Mathf.Clamp01(lit * 0.5f));
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.EmissionModule em = ps.emission;
                // Particle systems with bursts are deactivated rather than tinted.
                if (em.burstCount > 0)
                {
                    ps.gameObject.SetActive(false);
                    continue;
                }
                ParticleSystem.MainModule main = ps.main;
                main.startColor = new ParticleSystem.MinMaxGradient(c);
                // Size is scaled by 0.35..0.7 and emission rates by 0.3..0.8, both interpolated by
                // StreakLit.
                main.startSizeMultiplier *= Mathf.Lerp(0.35f, 0.7f, lit);
                em.rateOverTimeMultiplier *= Mathf.Lerp(0.3f, 0.8f, lit);
                em.rateOverDistanceMultiplier *= Mathf.Lerp(0.3f, 0.8f, lit);
                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                // Where colour over lifetime is enabled, it is replaced by a white fade-in over
                // the first 30% of a particle's life and a fade-out after that.
                if (col.enabled)
                {
                    Gradient opacity = new Gradient();
                    opacity.SetKeys(
                        new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                        new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(0f, 1f) });
                    col.color = new ParticleSystem.MinMaxGradient(opacity);
                }
                if (!ps.isPlaying)
                {
                    ps.Play(true);
                }
            }
            List<Material> owned = new List<Material>();
            foreach (ParticleSystemRenderer psr in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                // .material, оно сразу отдельная копия этого свечения
                Material m = psr.material;
                if (m == null)
                {
                    continue;
                }
                // Each per-renderer copy is collected so FlowRate can destroy it together with the
                // object.
                owned.Add(m);
                if (m.HasProperty(TintId))
                {
                    m.SetColor(TintId, c);
                }
                if (m.HasProperty(ColorId))
                {
                    m.SetColor(ColorId, c);
                }
                if (m.HasProperty(EmissionId))
                {
                    m.SetColor(EmissionId, c);
                }
            }
            foreach (AudioSource au in go.GetComponentsInChildren<AudioSource>(true))
            {
                au.enabled = false;
            }
            foreach (Light li in go.GetComponentsInChildren<Light>(true))
            {
                li.enabled = false;
            }
            // Remember must follow the rate changes above, so Stretch scales the already dimmed
            // rates.
            FlowRate kept = go.AddComponent<FlowRate>();
            kept.Remember(go);
            kept.Own(owned);
        }

        /// <summary>
        /// Destroys and forgets every flow whose position is not in keep or whose object is gone; a
        /// null keep removes all flows.
        /// </summary>
        void ClearFlows(HashSet<Vector3> keep)
        {
            if (flows.Count == 0)
            {
                return;
            }
            List<Vector3> drop = new List<Vector3>();
            foreach (KeyValuePair<Vector3, GameObject> kv in flows)
            {
                if (keep == null || !keep.Contains(kv.Key) || kv.Value == null)
                {
                    drop.Add(kv.Key);
                }
            }
            foreach (Vector3 at in drop)
            {
                if (flows[at] != null)
                {
                    // Destroying the object also runs FlowRate.OnDestroy, which frees the copied
                    // materials.
                    Destroy(flows[at]);
                }
                flows.Remove(at);
            }
        }

        /// <summary>
        /// Destroys every streak at once, including ones still fading, then drops all sources and
        /// flows.
        /// </summary>
        void ClearStreaks()
        {
            foreach (Streak s in streaks)
            {
                if (s.Go != null)
                {
                    UnityEngine.Object.Destroy(s.Go);
                }
            }
            streaks.Clear();
            sources.Clear();
            ClearFlows(null);
        }

        static Material streakMat;
        static bool matLooked;

        /// <summary>
        /// Searches all particle renderers for a trail material whose "object / parent [material]"
        /// label contains "wind" in any case, and logs up to 20 labels. If none matches, it builds
        /// a material from the shader GameShaders.Find returns for the three listed names. Any
        /// result, null included, is cached for the lifetime of the statics.
        /// </summary>
        static Material StreakMaterial()
        {
            if (streakMat != null || matLooked)
            {
                return streakMat;
            }
            matLooked = true;
            string origin = null;
            List<string> seen = new List<string>();
            foreach (ParticleSystemRenderer psr in Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>())
            {
                if (psr == null || psr.trailMaterial == null)
                {
                    continue;
                }
                string where = psr.gameObject.name + " / "
                    + (psr.transform.parent != null ? psr.transform.parent.name : "")
                    + " [" + psr.trailMaterial.name + "]";
                if (seen.Count < 20)
                {
                    seen.Add(where);
                }
                if (where.ToLowerInvariant().Contains("wind"))
                {
                    streakMat = psr.trailMaterial;
                    origin = where;
                    break;
                }
            }
            Plugin.Log?.LogInfo("[Запах] частицы со следами: " + string.Join("; ", seen.ToArray()));
            if (streakMat == null)
            {
                Shader shader = GameShaders.Find(
                    "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit");
                if (shader != null)
                {
                    streakMat = new Material(shader);
                    origin = "shader " + shader.name;
                }
            }
            Plugin.Log?.LogInfo("[Запах] хвост следа: " + (origin ?? "нет материала"));
            return streakMat;
        }

        /// <summary>
        /// Gives an RGB tint per known forage prefab name and a warm default for any other name;
        /// the three-argument Color constructor sets alpha to 1.
        /// </summary>
        static Color ColorOf(string kind)
        {
            switch (kind)
            {
                case "Raspberry":
                    return new Color(1f, 0.38f, 0.5f);
                case "Blueberries":
                    return new Color(0.45f, 0.62f, 1f);
                case "Cloudberry":
                    return new Color(1f, 0.72f, 0.3f);
                case "Mushroom":
                    return new Color(1f, 0.5f, 0.32f);
                case "MushroomYellow":
                    return new Color(1f, 0.9f, 0.35f);
                case "MushroomBlue":
                    return new Color(0.4f, 0.75f, 1f);
                case "MushroomJotunPuffs":
                    return new Color(0.85f, 0.65f, 1f);
                case "MushroomMagecap":
                    return new Color(0.65f, 0.5f, 1f);
                case "Dandelion":
                    return new Color(1f, 0.95f, 0.45f);
                case "Thistle":
                    return new Color(0.8f, 0.5f, 1f);
                default:
                    return new Color(1f, 0.86f, 0.58f);
            }
        }

        private sealed class Mark
        {
            public RectTransform Root;
            public Image Pointer, Icon, Back;
            public CanvasGroup Group;
        }

        /// <summary>
        /// A scanned pickable. At is both its position and its identity across scans; Top is where
        /// scent starts. Seen, Misses and Top are carried over when At matches exactly.
        /// </summary>
        private sealed class Find
        {
            public Vector3 At, Top;
            public Sprite Icon;
            public string Kind;
            public float Dist;
            public bool Seen;       // видимо ли сейчас
            public int Misses;
            public GameObject Go;
        }

        /// <summary>
        /// S is the path progress, clamped to 0..1 where used. Done, together with DieAt, marks a
        /// streak whose tail is fading.
        /// </summary>
        private sealed class Streak
        {
            public GameObject Go;
            public TrailRenderer Tail;
            public Vector3 From;
            public float S, Len, Seed, Arc, Sway;
            public bool Done;
            public float DieAt;
        }

        /// <summary>
        /// Next is the Time.time of the next launch; Gust counts queued quick follow-up launches.
        /// </summary>
        private sealed class Source
        {
            public float Next;
            public int Gust;
        }

        private readonly List<Mark> marks = new List<Mark>();
        private readonly List<Find> finds = new List<Find>();
        /// <summary>
        /// Scratch map refilled on each Scan.
        /// </summary>
        private readonly Dictionary<Vector3, Find> was = new Dictionary<Vector3, Find>();
        private readonly List<Streak> streaks = new List<Streak>();
        /// <summary>
        /// Keyed by find position; an entry is removed once its position is no longer among the
        /// current sources.
        /// </summary>
        private readonly Dictionary<Vector3, Source> sources = new Dictionary<Vector3, Source>();
        private readonly Dictionary<Vector3, GameObject> flows = new Dictionary<Vector3, GameObject>();

        /// <summary>
        /// Attached by Dress to each connection effect instance; it records base emission rates and
        /// owns the copied materials.
        /// </summary>
        public class FlowRate : MonoBehaviour
        {
            private ParticleSystem[] systems;
            private float[] baseRate, baseDist;
            private Material[] owned;

            /// <summary>
            /// A null or empty list is stored as null, which leaves OnDestroy nothing to free.
            /// </summary>
            public void Own(List<Material> mats)
            {
                owned = mats != null && mats.Count > 0 ? mats.ToArray() : null;
            }

            /// <summary>
            /// Length at which Stretch leaves rates at their base. The factor is clamp(length / 12,
            /// 1, 6): for example 30 units gives 2.5×, anything under 12 gives 1×, and anything
            /// above 72 gives 6×.
            /// </summary>
            private const float Reference = 12f;

            void OnDestroy()
            {
                if (owned == null)
                {
                    return;
                }
                foreach (Material mat in owned) if (mat != null) UnityEngine.Object.Destroy(mat);
                owned = null;
            }

            public void Remember(GameObject go)
            {
                // Includes inactive systems, so burst systems deactivated by Dress are recorded
                // too.
                systems = go.GetComponentsInChildren<ParticleSystem>(true);
                baseRate = new float[systems.Length];
                baseDist = new float[systems.Length];
                for (int i = 0; i < systems.Length; i++)
                {
                    ParticleSystem.EmissionModule em = systems[i].emission;
                    baseRate[i] = em.rateOverTimeMultiplier;
                    baseDist[i] = em.rateOverDistanceMultiplier;
                }
            }

            /// <summary>
            /// Rates are set from the remembered bases each call rather than from the current
            /// values, so calling it every frame does not compound.
            /// </summary>
            public void Stretch(float length)
            {
                if (systems == null)
                {
                    return;
                }
                float f = Mathf.Clamp(length / Reference, 1f, 6f);
                for (int i = 0; i < systems.Length; i++)
                {
                    // Skips systems destroyed since Remember was called.
                    if (systems[i] == null)
                    {
                        continue;
                    }
                    ParticleSystem.EmissionModule em = systems[i].emission;
                    em.rateOverTimeMultiplier = baseRate[i] * f;
                    em.rateOverDistanceMultiplier = baseDist[i] * f;
                }
            }
        }
    }
}
