using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    /// Blight zones surfaced for every player. Zones are ZNetView objects whose
    /// create/destroy events fire only on the host holding them, so the server keeps
    /// a synced list and pushes a snapshot whenever it changes, and at least every
    /// 15 seconds. Each entry carries the shape parameters the map needs to paint
    /// the corrupted area.
    public static class CorruptMap
    {
        /// <summary>
        /// Wire-side list of zones from the last applied snapshot, keyed by Key(centre, seed).
        /// Consumed zones (State 3 and up) and zones with no radius never enter it.
        /// </summary>
        static readonly Dictionary<string, Entry> known = new();
        /// <summary>
        /// Entries the map draws. It outlives one snapshot, so a cached shape, outline and phase
        /// survive until the key drops out of both the snapshot and the live zones.
        /// </summary>
        static readonly Dictionary<string, Entry> drawn = new();
        static readonly List<ZDO> found = new();
        /// <summary>
        /// Signature of the last snapshot sent. It starts empty, so the first finished scan always
        /// sends.
        /// </summary>
        static string lastSent = "";

        public sealed class Entry
        {
            public Vector3 Center, Altar;
            public int Seed;
            public int Level = 1;
            public int State;
            public int Fill, Population = 1;
            public float Radius, Scale = 1f;
            public float Collapse;
            public long Born;
            public string Uid = "";

            /// <summary>
            /// Render cache, not sent on the wire: Base is the unscaled shape and Shape is the
            /// scaled one, with Line its outline.
            /// </summary>
            public CorruptZones.Shape Base, Shape;
            public Outline Line;
            public float Phase;
            /// <summary>
            /// -1 never matches a live zone's version, so the first draw pass always builds the
            /// outline.
            /// </summary>
            public int Version = -1;
            public CorruptZone Live;
            public CorruptZones.Shape Hit;
            /// <summary>
            /// -1 forces the hit shape in InsideAny to be built on first use.
            /// </summary>
            public float HitScale = -1f;
        }

        static readonly Dictionary<string, Entry> fresh = new();
        static readonly Dictionary<string, CorruptZone> proxies = new();

        /// Every entry the map draws this frame.
        internal static readonly List<Entry> Active = new();

        /// <summary>
        /// Keeps a local copy of each remote zone near the local player, so it acts here even
        /// though its own instance is loaded elsewhere. A copy whose zone is no longer near, listed
        /// or live is destroyed.
        /// </summary>
        static void ProxyTick()
        {
            var me = Player.m_localPlayer;
            var covered = new HashSet<string>();
            if (me != null && !Env.Headless)
                foreach (var e in known.Values)
                {
                    // An entry without a uid can't be matched to a live zone or a copy, so it gets
                    // none.
                    if (string.IsNullOrEmpty(e.Uid) || e.State >= 3 || e.Radius <= 0f) continue;
                    bool real = false;
                    foreach (var z in CorruptZones.Live)
                        if (z != null && !z.Remote && z.Uid == e.Uid) { real = true; break; }
                    if (real) continue;                               // it draws itself
                    var off = me.transform.position - e.Center; off.y = 0f;
                    // Copies only within 1.7 radii plus 120 m. A 100 m zone gets a copy from 290 m
                    // out.
                    if (off.magnitude > e.Radius * 1.7f + 120f) continue;
                    covered.Add(e.Uid);
                    // A destroyed copy compares equal to null under Unity, so it is rebuilt rather
                    // than fed.
                    if (!proxies.TryGetValue(e.Uid, out CorruptZone proxy) || proxy == null)
                    {
                        var go = new GameObject("PT_CorruptZone_Copy_" + e.Uid);
                        go.transform.position = e.Center;
                        proxy = go.AddComponent<CorruptZone>();
                        proxies[e.Uid] = proxy;
                    }
                    proxy.FeedRemote(e);
                }

            // Keys are collected first because DropProxy removes from the dictionary being walked.
            var done = new List<string>();
            foreach (var k in proxies.Keys) if (!covered.Contains(k)) done.Add(k);
            foreach (var k in done) DropProxy(k);
        }

        public static void DropProxy(string uid)
        {
            // A null uid returns before the lookup, which would throw on a null key.
            if (uid == null || !proxies.TryGetValue(uid, out CorruptZone proxy)) return;
            proxies.Remove(uid);
            if (proxy != null) Object.Destroy(proxy.gameObject);
        }

        /// Read-only access to the zone records of the last server scan.
        internal static List<ZDO> ZoneRecords => found;

        public sealed class Outline      // arc-length parameterised edge, cached so the
        {                                // marching runes cost a lookup, not a math page
            /// <summary>
            /// 256 samples around the edge. Entry M repeats angle 2π, so the loop closes on itself.
            /// </summary>
            const int M = 256;
            readonly Vector2[] pts = new Vector2[M + 1];
            readonly float[] at = new float[M + 1];
            public readonly float Length;
            public readonly Vector2 Center;

            public Outline(CorruptZones.Shape s)
            {
                Center = new Vector2(s.Center.x, s.Center.z);
                for (int i = 0; i <= M; i++)
                {
                    Vector3 w = s.Edge(i * Mathf.PI * 2f / M);
                    pts[i] = new Vector2(w.x, w.z);
                }
                // at[i] holds the cumulative perimeter distance up to sample i, and it never
                // decreases. That makes the binary search in Point valid.
                for (int i = 1; i <= M; i++) at[i] = at[i - 1] + Vector2.Distance(pts[i - 1], pts[i]);
                Length = at[M];
            }

            /// Perimeter distance -> world position and tangent.
            public Vector2 Point(float s, out Vector2 dir)
            {
                // Wraps any distance, negative included, into [0, Length), so the runes can march
                // forever.
                s = Mathf.Repeat(s, Length);
                int i = 0, j = M;
                // Finds i and j with at[i] <= s < at[j]. For a circle with a 256 m perimeter, s =
                // 10.5 falls between samples 10 and 11.
                while (j - i > 1) { int m = (i + j) / 2; if (at[m] <= s) i = m; else j = m; }
                // The floor stops a divide by zero on two coincident samples.
                float t = (s - at[i]) / Mathf.Max(1e-4f, at[j] - at[i]);
                dir = (pts[j] - pts[i]).normalized;
                return Vector2.Lerp(pts[i], pts[j], t);
            }
        }

        public static bool HasList { get; private set; }

        /// Corrupt ground anywhere — every live, unconsumed zone AND every zone the wire
        /// says exists. The published list is the authority, so remote zones count
        /// even while their own instance is not loaded here.
        public static bool InsideAny(Vector3 at)
        {
            // Checks local zones first, then every listed zone, whether or not it is loaded here.
            if (CorruptZones.Inside(at)) return true;
            foreach (var e in known.Values)
            {
                if (e.State >= 3 || e.Radius <= 0f) continue;
                float scale = BlightMist.ScaleOf(e.Collapse);
                // The hit shape is rebuilt only when the collapse scale has moved by at least
                // 0.005, not on every call.
                if (e.Hit == null || Mathf.Abs(scale - e.HitScale) >= 0.005f)
                { e.Hit = new CorruptZones.Shape(e.Center, e.Seed, e.Radius).Scaled(e.Altar, scale); e.HitScale = scale; }
                if (e.Hit.Depth(at) > 0f) return true;
            }
            return false;
        }

        /// Every current zone's shape, local first.
        static IEnumerable<CorruptZones.Shape> Others()
        {
            var seen = new HashSet<string>();
            foreach (var z in CorruptZones.Live)
                if (z != null && z.Base != null && z.State < 3) { seen.Add(z.Uid ?? ""); yield return z.Base; }
            foreach (var e in known.Values)
                if (e.State < 3 && e.Radius > 0f && !seen.Contains(e.Uid ?? ""))
                    yield return new CorruptZones.Shape(e.Center, e.Seed, e.Radius);
        }

        public static int Count() { int n = 0; foreach (var s in Others()) n++; return n; }

        // Epsilon, not strict: spawning exactly at another zone's edge is *within* the
        // player's consume radius and would eat both ways.
        const float Gap = 30f;

        /// Whether this shape would touch or overlap any existing zone.
        public static bool Overlaps(CorruptZones.Shape s)
        {
            // Looks only at other zones. The shape being tested is not in the list yet.
            foreach (var o in Others())
            {
                Vector3 d = o.Center - s.Center; d.y = 0;
                // Cheap reject: two zones whose bounding circles plus Gap don't touch can't
                // overlap.
                if (d.magnitude > s.Max + o.Max + Gap) continue;          // bounding circles
                if (o.Depth(s.Center) > -Gap || s.Depth(o.Center) > -Gap) return true;
                // Samples 64 edge points each way, every second step of 128.
                for (int i = 0; i < 128; i += 2)
                {
                    float a = i * Mathf.PI * 2f / 128f;
                    if (o.Depth(s.Edge(a)) > -Gap || s.Depth(o.Edge(a)) > -Gap) return true;
                }
            }
            return false;
        }

        public const int MaxMists = 3;

        /// Whether this uid is already somewhere in our picture at all, real or copied.
        public static bool Exists(string uid)
        {
            if (string.IsNullOrEmpty(uid)) return false;
            if (BlightMist.Find(uid) != null) return true;
            foreach (var e in known.Values) if (e.Uid == uid) return true;       // copy records
            return false;
        }

        /// <summary>
        /// Applies a whole snapshot. Entries already known keep their object, and with it their
        /// cached shape. Anything missing from the snapshot is dropped.
        /// </summary>
        static void Receive(ZPackage pkg)
        {
            try
            {
                // Reads the fields in the exact order ServerTick writes them. A change on one side
                // must be mirrored on the other.
                int n = pkg.ReadInt();
                fresh.Clear();
                for (int i = 0; i < n; i++)
                {
                    var c = pkg.ReadVector3(); int seed = pkg.ReadInt();
                    float rad = pkg.ReadSingle(); var alt = pkg.ReadVector3();
                    float col = pkg.ReadSingle(); long born = pkg.ReadLong();
                    int state = pkg.ReadInt(); string uid = pkg.ReadString();
                    int lv = pkg.ReadInt(), fill = pkg.ReadInt(), pop = pkg.ReadInt();
                    // Skips a record only after reading all its fields, so the stream stays
                    // aligned for the next record.
                    if (rad <= 0f || state >= 3) continue;        // consumed zones are corpses

                    string key = Key(c, seed);
                    // Centre, seed and radius are kept from the first sighting. Only the mutable
                    // fields are refreshed.
                    if (known.TryGetValue(key, out Entry e))
                    {
                        e.Altar = alt; e.Collapse = col; e.Born = born; e.State = state;
                        e.Uid = uid; e.Level = lv; e.Fill = fill; e.Population = pop;
                    }
                    else e = new Entry { Center = c, Seed = seed, Radius = rad, Altar = alt,
                        Collapse = col, Born = born, State = state, Uid = uid,
                        Level = lv, Fill = fill, Population = pop };

                    fresh[key] = e;
                }
                // Swaps the list in only after the whole package has parsed. A read that throws
                // leaves known untouched, though fresh may hold part of the new list.
                known.Clear();
                foreach (var kv in fresh) known[kv.Key] = kv.Value;
                HasList = true;
                ProxyTick();
            }
            catch (System.Exception ex) { LogOnce.Say("corrupt-map-rpc", "[Corruption] zone list: " + ex.Message, true); }
        }

        /// A zone's identity: its seed and rounded centre.
        static string Key(Vector3 c, int seed)
            => seed + "@" + Mathf.RoundToInt(c.x) + "," + Mathf.RoundToInt(c.z);

        // Scratch sets for the per-frame draw pass.
        static readonly HashSet<string> now = new();
        static readonly List<string> gone = new();

        private static void Pins(Minimap m)
        {
            // Pins held for an earlier map instance are not on this one, so they are forgotten.
            if (pinMap != m) { pins.Clear(); pinMap = m; }
            // One altar per active mist, not per zone: a finished zone keeps its pin
            // (the note still holds) and a consumed one has nothing left to point at.
            foreach (var e in Active)
            {
                // Pins are kept for states 1 and 2 only.
                if (e.State != 1 && e.State != 2) continue;          // live, or its note
                if (pins.TryGetValue(e.Uid ?? "", out var pin) && pin != null) pin.m_pos = e.Altar;
                else
                {
                    // Turns on visibility for PinType.None, which the pin uses as its type.
                    int iconIndex = (int)Minimap.PinType.None;
                    if (m.m_visibleIconTypes != null && iconIndex < m.m_visibleIconTypes.Length)
                        m.m_visibleIconTypes[iconIndex] = true;
                    var pd = new Minimap.PinData
                    {
                        m_name = MistMother.Title,
                        m_type = Minimap.PinType.None,
                        m_icon = BossRoster.Pin(BossRoster.MistMother) ?? m.GetSprite(Minimap.PinType.Boss),
                        m_pos = e.Altar, m_save = false, m_checked = false,
                        m_doubleSize = true, m_animate = false,
                    };
                    m.m_pins.Add(pd);
                    m.m_pinUpdateRequired = true;
                    // Remembered by uid, so the same mist gets one pin and it moves with the altar
                    // rather than being re-added.
                    pins[e.Uid ?? ""] = pd;
                }
            }
            pinGone.Clear();                                    // the mist that is gone drops it
            foreach (var kv in pins)
            {
                bool keep = false;
                foreach (var e in Active) if ((e.Uid ?? "") == kv.Key && (e.State == 1 || e.State == 2)) { keep = true; break; }
                if (!keep) pinGone.Add(kv.Key);
            }
            foreach (var k in pinGone)
            {
                // Removes the pin from the map itself, not only from this dictionary.
                if (pins[k] != null) m.RemovePin(pins[k]);
                pins.Remove(k);
            }
        }

        static readonly Dictionary<string, Minimap.PinData> pins = new();
        static Minimap pinMap;
        static readonly List<string> pinGone = new();

        /// The fog is drawn as a layer under the map's pin root, sharing the map image's
        /// uvRect and size, so it stays pinned to the ground as the map pans or zooms.
        /// It is kept as the root's first child, beneath everything else on it.
        private static void Layer(Minimap m, RectTransform root, RawImage map, bool show)
        {
            if (root == null || map == null) return;

            // Built once per root and found again by name on later frames.
            var layer = root.Find("PT_CorruptZones");
            if (layer == null)
            {
                var go = new GameObject("PT_CorruptZones", typeof(RectTransform));
                go.transform.SetParent(root, false);
                Stretch((RectTransform)go.transform);
                go.AddComponent<RectMask2D>();          // squared, as the vanilla map's is
                layer = go.transform;
                Graphic<CorruptMapFog>(layer, m, map);
                Graphic<CorruptMapRim>(layer, m, map);
                Graphic<CorruptMapRunes>(layer, m, map);
            }
            if (layer.GetSiblingIndex() != 0) layer.SetAsFirstSibling();   // beneath pins, fog and candles
            bool fog = show && Active.Count > 0;
            // The fog and the clocks are shown only while the map is open and there is at least
            // one zone.
            if (layer.gameObject.activeSelf != fog) layer.gameObject.SetActive(fog);

            // The clocks go on top of everything else on the root.
            var clocks = root.Find("PT_CorruptClocks");
            if (clocks == null)
            {
                var go = new GameObject("PT_CorruptClocks", typeof(RectTransform));
                go.transform.SetParent(root, false);
                var rt = (RectTransform)go.transform; Stretch(rt); rt.pivot = Vector2.zero;
                go.AddComponent<RectMask2D>();
                go.AddComponent<CorruptMapClocks>().Set(m, map);
                clocks = go.transform;
            }
            // The clocks are kept last so they render above every other child of the root.
            if (clocks.GetSiblingIndex() != root.childCount - 1) clocks.SetAsLastSibling();
            if (clocks.gameObject.activeSelf != fog) clocks.gameObject.SetActive(fog);
        }

        static void Graphic<T>(Transform parent, Minimap m, RawImage map) where T : CorruptMapGraphic
        {
            var go = new GameObject(typeof(T).Name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            Stretch(rt); rt.pivot = Vector2.zero;      // the map's own anchoring of a full-size image
            var g = go.AddComponent<T>(); g.Map = m; g.Image = map;
        }

        static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        const string Rpc = "PT_CorruptZoneList";
        private static ZRoutedRpc registered;

        // The server scan walks the zone records iteratively, a slice per frame.
        static int scanIndex;
        static bool scanning;
        static float nextScan;
        static float nextSend;

        static void Register()
        {
            // Registers again whenever the RPC instance changes, so the handler survives a new
            // session.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            registered = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, (_, pkg) => Receive(pkg));
        }

        static void ServerTick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            if (!scanning)
            {
                // Scans no sooner than 3 s after the previous pass ends.
                if (Time.time < nextScan) return;        // idle between passes, not bounded
                scanning = true; scanIndex = 0; found.Clear();
            }
            // Fills found a slice per call and advances scanIndex. It returns false until the pass
            // completes.
            if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PT_CorruptionZone", found, ref scanIndex))
                return;                              // pass not finished yet
            scanning = false;
            nextScan = Time.time + 3f;

            BlightMist.ServerCollapse(found);

            var pkg = new ZPackage();
            pkg.Write(found.Count);
            var sig = new StringBuilder();
            foreach (var z in found)
            {
                // Every zone is stamped with the current next-boss level and biome on each pass.
                // lv also feeds the signature, so a level change forces a send.
                int lv = CreatureLevels.NextBossLevel();
                z.Set(BlightMist.LevelKey, lv);
                z.Set(BlightMist.BiomeKey, (int)CreatureLevels.NextBossBiome());
                Vector3 c = z.GetPosition();
                // The SeedKey value is what Receive reads as the seed.
                int key = z.GetInt(CorruptZones.SeedKey);
                float rad = z.GetFloat(CorruptZones.RadiusKey);
                int state = z.GetInt(BlightMist.StateKey);
                float col = z.GetFloat(BlightMist.CollapseKey);
                // Write order must match the reads in Receive field for field.
                pkg.Write(z.GetPosition());
                pkg.Write(key);
                pkg.Write(rad);
                pkg.Write(z.GetVec3(BlightMist.AltarKey, c));
                pkg.Write(col);
                pkg.Write(z.GetLong(BlightMist.BornKey));
                pkg.Write(state);
                pkg.Write(z.GetString(BlightMist.UidKey));
                int fill = z.GetInt(BlightMist.FillKey);
                pkg.Write(z.GetInt(BlightMist.LevelKey, 1));
                pkg.Write(fill);
                pkg.Write(z.GetInt(BlightMist.NeedKey, 1));

                // The values that decide whether the snapshot needs sending.
                sig.Append(lv).Append(':').Append(key).Append(':').Append(state).Append(':')
                   .Append(fill).Append(':').Append(Mathf.RoundToInt(col * 100f)).Append(';');
            }

            // Nothing on the wire has changed since the last one: say nothing. The
            // keepalive is all a fresh joiner waits for; the per-frame draw below runs
            // identically off the list it already holds.
            string snapshot = sig.ToString();
            // Sends when the signature changes or when 15 s have passed since the last send.
            if (snapshot == lastSent && Time.time < nextSend) return;
            lastSent = snapshot;
            nextSend = Time.time + 15f;

            // Rewinds before Receive, because the writes left the position at the end.
            pkg.SetPos(0);
            Receive(pkg);            // the authority applies it too, so mist follows instantly
            pkg.SetPos(0);           // the loopback route below Reads it all back out
            // With no peers the local Receive is enough.
            if (ZNet.instance.GetPeers().Count > 0)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
        }

        /// Fresh snapshot now — for when mist state changes ahead of the next scan.
        public static void Resend() { nextScan = 0f; }

        /// Server-side tick: registers the RPCs, rescans the zones and runs the spawner.
        [HarmonyPatch(typeof(ZNet), "Update")]
        private static class ServerLoop
        {
            static void Postfix()
            {
                try
                {
                    CorruptMap.Register();
                    BlightMist.Register();
                    CorruptMap.ServerTick();
                    BlightSpawner.Tick();
                }
                catch (System.Exception e) { LogOnce.Say("blight-server", "[Blight] server: " + e, true); }
            }
        }

        /// Hangs our layer off the vanilla map's Update, for both the large and the
        /// small map.
        [HarmonyPatch(typeof(Minimap), "Update")]
        private static class Draw
        {
            static void Postfix(Minimap __instance)
            {
                try
                {
                    // A headless server has no map to draw.
                    if (Env.Headless) return;
                    CorruptMap.now.Clear();
                    foreach (var kv in CorruptMap.known)
                    {
                        CorruptMap.now.Add(kv.Key);
                        // A new key takes the known entry object itself, so later snapshots that
                        // keep that object reach it without copying.
                        if (!CorruptMap.drawn.TryGetValue(kv.Key, out var d)) { CorruptMap.drawn[kv.Key] = kv.Value; continue; }
                        // Live zones own themselves; only copies take the wire state.
                        if (!ReferenceEquals(d, kv.Value) && d.Live == null)
                        {
                            d.State = kv.Value.State; d.Collapse = kv.Value.Collapse; d.Born = kv.Value.Born;
                            d.Altar = kv.Value.Altar; d.Uid = kv.Value.Uid;
                            // The radius is set once, so the cached Base shape stays valid.
                            if (d.Radius <= 0f) d.Radius = kv.Value.Radius;
                        }
                    }
                    // Backstop: a zone in our own world is drawn from its live instance no
                    // matter what the snapshot says.
                    foreach (var z in CorruptZones.Live)
                    {
                        if (z == null || z.Shape == null) continue;
                        var nv = z.GetComponent<ZNetView>();
                        if (nv == null || !nv.IsValid()) continue;
                        int k = nv.GetZDO().GetInt(CorruptZones.SeedKey);
                        if (z.State >= 3) continue;                 // dissipated — the note stays
                        // Uses the same key form as the wire, so a live zone merges with its
                        // snapshot entry instead of being drawn twice.
                        string key = CorruptMap.Key(z.Base.Center, k);
                        CorruptMap.now.Add(key);
                        if (!CorruptMap.drawn.TryGetValue(key, out var e))
                            CorruptMap.drawn[key] = e = new CorruptMap.Entry { Center = z.Base.Center, Seed = k };
                        e.Live = z; e.State = z.State; e.Altar = z.Altar;
                        e.Uid = z.Uid; e.Collapse = z.Collapse; e.Born = z.Born;
                        // Falls back to the previous radius when the record has none.
                        e.Radius = nv.GetZDO().GetFloat(CorruptZones.RadiusKey, e.Radius);
                    }
                    CorruptMap.gone.Clear();
                    foreach (var key in CorruptMap.drawn.Keys)
                        if (!CorruptMap.now.Contains(key)) CorruptMap.gone.Add(key);
                    // Removed after the walk, since drawn can't change while it is being
                    // enumerated.
                    foreach (var key in CorruptMap.gone) CorruptMap.drawn.Remove(key);

                    CorruptMap.Active.Clear();
                    foreach (var e in CorruptMap.drawn.Values)
                    {
                        if (e.Live != null && e.Live.Shape != null)
                        {
                            // The live instance's own outline — same collapse easing,
                            // same phase, and the creatures inside read off exactly
                            // this. Re-derived only on a version bump.
                            if (e.Version != e.Live.Version || e.Line == null)
                            {
                                e.Shape = e.Live.Shape; e.Version = e.Live.Version;
                                e.Line = new CorruptMap.Outline(e.Shape);
                            }
                        }
                        else
                        {
                            if (e.Base == null) e.Base = new CorruptZones.Shape(e.Center, e.Seed, e.Radius);
                            float scale = BlightMist.ScaleOf(e.Collapse);
                            // Rebuilds the outline only when the scale moves by 0.01 or more. The
                            // outline holds 256 samples.
                            if (e.Shape == null || Mathf.Abs(scale - e.Scale) >= 0.01f)
                            { e.Scale = scale; e.Shape = e.Base.Scaled(e.Altar, scale); e.Line = new CorruptMap.Outline(e.Shape); }
                        }
                        // Golden-ratio spread of seeds into (0, 1]. The added 1e-4 keeps a zero
                        // phase from recomputing every frame.
                        if (e.Phase == 0f) e.Phase = Mathf.Repeat(e.Seed * 0.6180339f, 1f) + 1e-4f;
                        CorruptMap.Active.Add(e);
                    }
                    CorruptMap.Pins(__instance);
                    var m = __instance;
                    CorruptMap.Layer(m, m.m_pinRootLarge, m.m_mapImageLarge,
                        m.m_largeRoot != null && m.m_largeRoot.activeSelf);
                    CorruptMap.Layer(m, m.m_pinRootSmall, m.m_mapImageSmall,
                        m.m_smallRoot != null && m.m_smallRoot.activeSelf);
                }
                catch (System.Exception e) { LogOnce.Say("corrupt-map", "[Corruption] map: " + e.Message, true); }
            }
        }
    }
}
