using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PassiveTree;

public static class CorruptMap
{
    // One list from the host, everywhere else
    //
    // The server is the only machine that knows where the zones are. It scans
    // the zone records every few seconds and sends the list to every peer when
    // something in it differs, or every 15 s in case a client dropped it.
    // Clients rebuild their view of the world's zones from that list alone.
    private const string Rpc = "PT_CorruptZoneList";
#pragma warning disable CS0414
    private static ZRoutedRpc registered;

    private static int scanIndex;
    private static bool scanning;
    private static float nextScan;
    private static float nextSend;

    // The shrines ride the same list, with their own scan and timer.
    private static int shrineIndex;
    private static bool shrineScanning;
    private static float nextShrineScan;
    /// <summary>How many zones the host keeps live at once.</summary>
    public const int MaxMists = 3;
    private const float Gap = 30f;
    private static float nextProxy;

    private static readonly List<ZDO> found = new();
    private static string lastSent = "";
    private static readonly List<ZDO> shrineFound = new();
    private static readonly Dictionary<string, List<ZDO>> shrinesByZone = new();

    /// <summary>The zone records from the host's last scan.</summary>
    internal static List<ZDO> ZoneRecords => found;

    private static void Register()
    {
        // Once per routed RPC instance: a new world brings a new one
        if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
        registered = ZRoutedRpc.instance;
        ZRoutedRpc.instance.Register(Rpc,
            new System.Action<long, ZPackage>((long sender, ZPackage pkg) => Receive(pkg)));
    }
#pragma warning restore CS0414

    private static void ServerTick()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
        ShrineScan();
        if (!scanning)
        {
            if (Time.time < nextScan) return;
            scanning = true; scanIndex = 0;
            found.Clear();
        }
        if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PT_CorruptionZone", found,
                ref scanIndex)) return;
        scanning = false;
        nextScan = Time.time + 3f;

        // The mist goes first, from this same list.
        BlightMist.ServerCollapse(found);

        var pkg = new ZPackage();
        pkg.Write(found.Count);
        var sb = new StringBuilder();
        foreach (var z in found)
        {
            // Each zone is stamped with the next boss level and biome.
            int mark = CreatureLevels.NextBossLevel();
            z.Set(BlightMist.LevelKey, mark);
            z.Set(BlightMist.BiomeKey, (int)CreatureLevels.NextBossBiome());
            var c = z.GetPosition();
            int seed = z.GetInt(CorruptZones.SeedKey);
            float r = z.GetFloat(CorruptZones.RadiusKey);
            int state = z.GetInt(BlightMist.StateKey);
            float collapse = z.GetFloat(BlightMist.CollapseKey);
            pkg.Write(c);
            pkg.Write(seed);
            pkg.Write(r);
            pkg.Write(z.GetVec3(BlightMist.AltarKey, c));
            pkg.Write(collapse);
            pkg.Write(z.GetLong(BlightMist.BornKey));
            pkg.Write(state);
            pkg.Write(z.GetString(BlightMist.UidKey));
            int fill = z.GetInt(BlightMist.FillKey);
            pkg.Write(z.GetInt(BlightMist.LevelKey, 1));
            pkg.Write(fill);
            pkg.Write(z.GetInt(BlightMist.NeedKey, 1));
            string pacts = z.GetString(BlightPacts.PactsKey, "");
            pkg.Write(pacts);
            // The untaken shrines, appended after everything above.
            var shrines = ShrinesOf(z.GetString(BlightMist.UidKey));
            int left = 0;
            if (shrines != null) foreach (var s in shrines)
                    if (s.IsValid() && s.GetString(BlightShrines.TakenKey, "") == "") left++;
            pkg.Write(left);
            sb.Append(left).Append(':');
            if (shrines != null) foreach (var s in shrines)
                    if (s.IsValid() && s.GetString(BlightShrines.TakenKey, "") == "")
                        pkg.Write(s.GetPosition());
            sb.Append(pacts).Append(':').Append(mark).Append(':').Append(seed).Append(':')
              .Append(state).Append(':').Append(fill).Append(':')
              .Append(Mathf.RoundToInt(collapse * 100f)).Append(';');
        }
        // Only when something differs, or every 15 s in case a client dropped it.
        string digest = sb.ToString();
        if (digest == lastSent && Time.time < nextSend) return;
        lastSent = digest;
        nextSend = Time.time + 15f;
        // The host reads its own list the way a client does.
        pkg.SetPos(0);
        Receive(pkg);
        pkg.SetPos(0);
        if (ZNet.instance.GetPeers().Count > 0)
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
    }

    public static void Resend() => nextScan = 0f;

    /// <summary>The shrines of one zone, null where none are recorded. Callers test IsValid.</summary>
    internal static List<ZDO> ShrinesOf(string uid)
        => uid is not null && shrinesByZone.TryGetValue(uid, out var l) ? l : null;

    private static void ShrineScan()
    {
        if (!shrineScanning)
        {
            if (Time.time < nextShrineScan) return;
            shrineScanning = true; shrineIndex = 0;
            shrineFound.Clear();
        }
        if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PT_BlightShrine", shrineFound,
                ref shrineIndex)) return;
        shrineScanning = false;
        nextShrineScan = Time.time + 3f;
        shrinesByZone.Clear();
        foreach (var z in shrineFound)
        {
            string uid = z?.GetString(BlightMist.UidKey) ?? "";
            if (uid == "") continue;
            if (!shrinesByZone.TryGetValue(uid, out var list))
                shrinesByZone[uid] = list = new List<ZDO>();
            list.Add(z);
        }
    }
    public static bool HasList { get; private set; }

    /// <summary>In any live zone, summoning included, not only the mists.</summary>
    public static bool InsideAny(Vector3 at)
    {
        if (CorruptZones.Inside(at)) return true;
        // Zones the host listed count too, shrunk as they collapse.
        foreach (var e in known.Values)
            if (e.State < 3 && !(e.Radius <= 0f))
            {
                // Rebuild the test shape only when the scale has moved.
                float s = BlightMist.ScaleOf(e.Collapse);
                if (e.Hit == null || Mathf.Abs(s - e.HitScale) >= 0.005f)
                {
                    e.Hit = new CorruptZones.Shape(e.Center, e.Seed, e.Radius)
                        .Scaled(e.Altar, s); e.HitScale = s;
                }
                if (e.Hit.Depth(at) > 0f) return true;
            }
        return false;
    }

    private static IEnumerable<CorruptZones.Shape> Others()
    {
        // The live one wins where both are known, so a listed zone that is also
        // live here is never counted twice
        var seen = new HashSet<string>();
        foreach (var z in CorruptZones.Live)
        {
            if (z == null || z.Base == null || z.State >= 3) continue;
            seen.Add(z.Uid ?? "");
            yield return z.Base;
        }
        foreach (var e in known.Values)
        {
            if (e.State >= 3 || e.Radius <= 0f) continue;
            if (!seen.Contains(e.Uid ?? "")) yield return new CorruptZones.Shape(e.Center, e.Seed, e.Radius);
        }
    }

    /// <summary>How many corruption zones exist in the world right now: the ones
    /// live here plus the ones the host listed.</summary>
    public static int Count()
    {
        int n = 0;
        foreach (var _ in Others()) n++;
        return n;
    }

    // True where the shape comes within 30 m of any existing zone.
    public static bool Overlaps(CorruptZones.Shape s)
    {
        foreach (var o in Others())
        {
            var d = o.Center - s.Center; d.y = 0f;
            if (d.magnitude > s.Max + o.Max + Gap) continue;
            // A depth over -30 is a point within 30 m of the other shape
            if (o.Depth(s.Center) > -30f || s.Depth(o.Center) > -30f) return true;
            for (int i = 0; i < 128; i += 2)
            {
                float a = i * Mathf.PI * 2f / 128f;
                if (o.Depth(s.Edge(a)) > -30f || s.Depth(o.Edge(a)) > -30f) return true;
            }
        }
        return false;
    }

    /// <summary>True while the referenced zone exists anywhere in the world. An
    /// empty reference is not a zone. A live mist or a zone in the host's list counts.</summary>
    public static bool Exists(string uid)
    {
        if (string.IsNullOrEmpty(uid)) return false;
        if (BlightMist.Find(uid) != null) return true;
        foreach (var e in known.Values) if (e.Uid == uid) return true;
        return false;
    }

    private static void Receive(ZPackage pkg)
    {
        try
        {
            int count = pkg.ReadInt();
            fresh.Clear();
            for (int i = 0; i < count; i++)
            {
                var center = pkg.ReadVector3();
                int seed = pkg.ReadInt();
                float radius = pkg.ReadSingle();
                var altar = pkg.ReadVector3();
                float collapse = pkg.ReadSingle();
                long born = pkg.ReadLong();
                int state = pkg.ReadInt();
                string uid = pkg.ReadString();
                int level = pkg.ReadInt();
                int fill = pkg.ReadInt();
                int population = pkg.ReadInt();
                string pacts = pkg.ReadString();
                int shrineCount = pkg.ReadInt();
                var shrines = new List<Vector3>();
                for (int s = 0; s < shrineCount; s++) shrines.Add(pkg.ReadVector3());
                if (radius <= 0f || state >= 3) continue;
                string key = Key(center, seed);
                if (known.TryGetValue(key, out var e))
                {
                    e.Altar = altar; e.Collapse = collapse; e.Born = born; e.State = state;
                    e.Uid = uid; e.Level = level; e.Fill = fill; e.Population = population;
                    e.Pacts = pacts; e.Shrines = shrines;
                    fresh[key] = e;
                }
                else
                    fresh[key] = new Entry { Center = center, Seed = seed, Radius = radius, Altar = altar,
                        Collapse = collapse, Born = born, State = state, Uid = uid, Level = level,
                        Fill = fill, Population = population, Pacts = pacts, Shrines = shrines };
            }
            known.Clear();
            foreach (var kv in fresh) known[kv.Key] = kv.Value;
            HasList = true;
            ProxyTick();
        }
        catch (System.Exception ex) { LogOnce.Say("corrupt-map-rpc", "[Corruption] zone list: " + ex.Message, true); }
    }

    // A local copy for each listed zone near the player that is not live here
    // already; copies no longer wanted are dropped.
    private static void ProxyTick()
    {
        var player = Player.m_localPlayer;
        var want = new HashSet<string>();
        if (player != null && !Env.Headless)
            foreach (var e in known.Values)
            {
                if (string.IsNullOrEmpty(e.Uid) || e.State >= 3 || e.Radius <= 0f) continue;
                bool local = false;
                foreach (var z in CorruptZones.Live)
                    if (z != null && !z.Remote && z.Uid == e.Uid) { local = true; break; }
                if (local) continue;
                var d = player.transform.position - e.Center; d.y = 0f;
                if (d.magnitude > e.Radius * 1.7f + 120f) continue;
                want.Add(e.Uid);
                if (!proxies.TryGetValue(e.Uid, out var copy) || copy == null)
                {
                    var go = new GameObject("PT_CorruptZone_Copy_" + e.Uid);
                    go.transform.position = e.Center;
                    copy = go.AddComponent<CorruptZone>();
                    proxies[e.Uid] = copy;
                }
                copy.FeedRemote(e);
            }
        var drop = new List<string>();
        foreach (var kv in proxies) if (!want.Contains(kv.Key)) drop.Add(kv.Key);
        foreach (var uid in drop) DropProxy(uid);
    }

    public static void DropProxy(string uid)
    {
        if (uid == null || !proxies.TryGetValue(uid, out var copy)) return;
        proxies.Remove(uid);
        if (copy != null) Object.Destroy(copy.gameObject);
    }

    // Keyed by seed and position.
    public sealed class Entry
    {
        public Vector3 Center, Altar;
        public int Seed, Level = 1, State, Fill;
        public float Radius, Collapse;
        public long Born;
        public int Population = 1;
        public float Scale = 1f;     // Scale the shape was last built at
        public CorruptZones.Shape Base, Shape;
        public Outline Line;
        public string Uid = "";
        public string Pacts = "";
        // Shrine positions, for the minimap pins
        public List<Vector3> Shrines = new();
        public float Phase;
        public CorruptZone Live;
        // What Inside tests, rebuilt only when the scale has moved.
        public CorruptZones.Shape Hit;
        public int Version = -1;
        public float HitScale = -1f;
    }

    private static readonly Dictionary<string, Entry> known = new();
    private static readonly Dictionary<string, Entry> drawn = new();
    private static readonly Dictionary<string, Entry> fresh = new();
    // Local copies of listed zones near the player, by uid.
    private static readonly Dictionary<string, CorruptZone> proxies = new();
    // Rebuilt every frame.
    internal static readonly List<Entry> Active = new();
    private static readonly HashSet<string> now = new();
    private static readonly List<string> gone = new();
    private static readonly Dictionary<string, Minimap.PinData> pins = new();
    private static Minimap pinMap;
    private static readonly List<string> pinGone = new();
    private static readonly Dictionary<string, Minimap.PinData> shrinePins = new();
    private static readonly HashSet<string> shrineWant = new();

    /// <summary>A closed trail for the GL pass to walk: one entry per edge
    /// sample, cumulative, so a crank of the animation finds its place by
    /// binary search.</summary>
    public sealed class Outline
    {
        private const int M = 256;
        private readonly Vector2[] pts = new Vector2[M + 1];
        private readonly float[] at = new float[M + 1];
        public readonly float Length;
        public readonly Vector2 Center;
        public Outline(CorruptZones.Shape s)
        {
            Center = new Vector2(s.Center.x, s.Center.z);
            for (int i = 0; i <= M; i++) { var e = s.Edge(i * Mathf.PI * 2f / M); pts[i] = new Vector2(e.x, e.z); }
            for (int i = 1; i <= M; i++) at[i] = at[i - 1] + Vector2.Distance(pts[i - 1], pts[i]);
            Length = at[M];
        }
        public Vector2 Point(float s, out Vector2 dir)
        {
            s = Mathf.Repeat(s, Length);
            int lo = 0, hi = M; while (hi - lo > 1) { int mid = (lo + hi) / 2; if (at[mid] <= s) lo = mid; else hi = mid; }
            float f = (s - at[lo]) / Mathf.Max(0.0001f, at[hi] - at[lo]);
            dir = (pts[hi] - pts[lo]).normalized;
            return Vector2.Lerp(pts[lo], pts[hi], f);
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
    private static class ServerLoop
    {
        private static void Postfix()
        {
            try { Register(); BlightMist.Register(); ServerTick(); BlightSpawner.Tick(); }
            catch (System.Exception e) { LogOnce.Say("blight-server", "[Blight] server: " + e, true); }
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
    private static class Draw
    {
        private static void Postfix(Minimap __instance)
        {
            try
            {
                if (Env.Headless) return;

                now.Clear();
                // What the host said, kept until it is replaced or the zone ends.
                foreach (var kv in known)
                {
                    var e = kv.Value;
                    now.Add(kv.Key);
                    if (!drawn.TryGetValue(kv.Key, out var d)) { drawn[kv.Key] = e; continue; }

                    if (d == e) continue;
                    if (d.Live != null) continue;    // A zone live here keeps its own state
                    d.State = e.State; d.Collapse = e.Collapse; d.Born = e.Born; d.Altar = e.Altar; d.Uid = e.Uid;
                    if (d.Radius <= 0f) d.Radius = e.Radius;
                }
                foreach (var z in CorruptZones.Live)
                {
                    if (z == null || z.Shape == null) continue;
                    var nv = z.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid()) continue;
                    int seed = nv.GetZDO().GetInt(CorruptZones.SeedKey);
                    if (z.State >= 3) continue;
                    string key = Key(z.Base.Center, seed);
                    now.Add(key);
                    if (!drawn.TryGetValue(key, out var e))
                        drawn[key] = e = new Entry { Center = z.Base.Center, Seed = seed };
                    // A zone live here takes its state from its own component.
                    e.Live = z; e.State = z.State; e.Altar = z.Altar; e.Uid = z.Uid;
                    e.Collapse = z.Collapse; e.Born = z.Born;
                    e.Radius = nv.GetZDO().GetFloat(CorruptZones.RadiusKey, e.Radius);
                }
                gone.Clear();
                foreach (var k in drawn.Keys) if (!now.Contains(k)) gone.Add(k);
                foreach (var k in gone) drawn.Remove(k);

                Active.Clear();
                foreach (var e in drawn.Values)
                {
                    if (e.Live != null && e.Live.Shape != null)
                    {
                        // The local copy is authoritative for its outline.
                        if (e.Version != e.Live.Version || e.Line == null)
                        { e.Shape = e.Live.Shape; e.Version = e.Live.Version; e.Line = new Outline(e.Shape); }
                    }
                    else
                    {
                        if (e.Base == null) e.Base = new CorruptZones.Shape(e.Center, e.Seed, e.Radius);
                        // Follows the collapse, rebuilt only when the scale has moved.
                        float s = BlightMist.ScaleOf(e.Collapse);
                        if (e.Shape == null || Mathf.Abs(s - e.Scale) >= 0.01f)
                        { e.Scale = s; e.Shape = e.Base.Scaled(e.Altar, s); e.Line = new Outline(e.Shape); }
                    }
                    // Started from the seed, not at zero, so zones do not run in step
                    if (e.Phase == 0f) e.Phase = Mathf.Repeat(e.Seed * 0.6180339f, 1f) + 0.0001f;
                    Active.Add(e);
                }

                // Pins for the altars and the shrines.
                Pins(__instance);
                ShrinePins(__instance);

                var m = __instance;
                Layer(m, m.m_pinRootLarge, m.m_mapImageLarge,
                    m.m_largeRoot != null && m.m_largeRoot.activeSelf);
                Layer(m, m.m_pinRootSmall, m.m_mapImageSmall,
                    m.m_smallRoot != null && m.m_smallRoot.activeSelf);
            }
            catch (System.Exception e) { LogOnce.Say("corrupt-map", "[Corruption] map: " + e.Message, true); }
        }
    }

    private static string Key(Vector3 c, int seed) =>
        seed + "@" + Mathf.RoundToInt(c.x) + "," + Mathf.RoundToInt(c.z);

    private static void Pins(Minimap m)
    {
        // Pins held for an earlier map instance are not on this one, so they are forgotten.
        if (pinMap != m) { pins.Clear(); shrinePins.Clear(); pinMap = m; }
        foreach (var e in Active)
        {
            // Shown only in states 1 and 2
            if (e.State != 1 && e.State != 2)
            {
                continue;
            }
            if (pins.TryGetValue(e.Uid ?? "", out var p) && p is not null) p.m_pos = e.Altar;
            else
            {
                // The pin type has to be visible for the pin to show.
                int pt = 8;
                if (m.m_visibleIconTypes is not null && pt < m.m_visibleIconTypes.Length) m.m_visibleIconTypes[pt] = true;
                var pin = new Minimap.PinData { m_name = MistMother.Title, m_type = Minimap.PinType.None,
                    m_icon = BossRoster.Pin(BossRoster.MistMother) ?? m.GetSprite(Minimap.PinType.Boss),
                    m_pos = e.Altar, m_save = false, m_checked = false,
                    m_doubleSize = true,
                    m_animate = false,
                };
                m.m_pins.Add(pin); m.m_pinUpdateRequired = true;
                pins[e.Uid ?? ""] = pin;
            }
        }
        pinGone.Clear();
        foreach (var k in pins.Keys)
        {
            bool held = false;
            foreach (var e in Active)
                if ((e.Uid ?? "") == k && (e.State == 1 || e.State == 2)) { held = true; break; }
            if (!held) pinGone.Add(k);
        }
        foreach (var k in pinGone) { if (pins[k] != null) m.RemovePin(pins[k]); pins.Remove(k); }
    }

    /// <summary>Where the minimap pins of one zone's shrines sit, for its exit markers.</summary>
    internal static List<Vector3> ShrinePinsOf(string uid)
    {
        var list = new List<Vector3>();
        string prefix = uid + "@";
        foreach (var kv in shrinePins)
            if (kv.Key.StartsWith(prefix) && kv.Value != null) list.Add(kv.Value.m_pos);
        return list;
    }

    /// <summary>The minimap pins for the listed zones' shrines. One pin per shrine,
    /// keyed by zone and position.</summary>
    private static void ShrinePins(Minimap m)
    {
        shrineWant.Clear();
        foreach (var e in known.Values)
        {
            if (e.State >= 3 || e.Shrines == null) continue;
            foreach (var at in e.Shrines)
            {
                string key = e.Uid + "@" + Mathf.RoundToInt(at.x) + "," + Mathf.RoundToInt(at.z);
                shrineWant.Add(key);
                if (shrinePins.ContainsKey(key)) continue;
                int pt = 8;
                if (m.m_visibleIconTypes is not null && pt < m.m_visibleIconTypes.Length) m.m_visibleIconTypes[pt] = true;
                if (shrineIcon == null) shrineIcon = UI.MapIconRegistry.Icon("blight-shrine");
                var pin = new Minimap.PinData {
                    m_name = L.Id("blight.shrine.name", "Altar of the Pact"), m_type = Minimap.PinType.None,
                    m_icon = shrineIcon ?? m.GetSprite(Minimap.PinType.Icon3),
                    m_pos = at, m_save = false, m_checked = false,
                    m_doubleSize = false, m_animate = false };
                m.m_pins.Add(pin); m.m_pinUpdateRequired = true;
                shrinePins[key] = pin;
            }
        }
        pinGone.Clear();
        foreach (var k in shrinePins.Keys) if (!shrineWant.Contains(k)) pinGone.Add(k);
        foreach (var k in pinGone) { if (shrinePins[k] != null) m.RemovePin(shrinePins[k]); shrinePins.Remove(k); }
    }
    private static Sprite shrineIcon;

    private static void Layer(Minimap m, RectTransform root, RawImage map, bool show)
    {
        if (root == null || map == null) return;
        var h = root.Find("PT_CorruptZones");
        if (h == null)
        {
            var go = new GameObject("PT_CorruptZones", typeof(RectTransform));
            go.transform.SetParent(root, false);
            Stretch((RectTransform)go.transform);
            // Clipped to the map, so a zone drifting off the backing does not
            // draw across the map edge
            go.AddComponent<RectMask2D>();
            h = go.transform;
            Graphic<CorruptMapFog>(h, m, map);
            Graphic<CorruptMapRim>(h, m, map);
            Graphic<CorruptMapRunes>(h, m, map);
        }
        if (h.GetSiblingIndex() != 0) h.SetAsFirstSibling();
        bool showZones = show && Active.Count > 0;
        if (h.gameObject.activeSelf != showZones) h.gameObject.SetActive(showZones);

        // The clocks, above the pins. Only shown while a zone is on the map.
        var ck = root.Find("PT_CorruptClocks");
        if (ck == null)
        {
            var go = new GameObject("PT_CorruptClocks", typeof(RectTransform));
            go.transform.SetParent(root, false);
            var r = (RectTransform)go.transform;
            Stretch(r);
            // Pivot at its own corner
            r.pivot = Vector2.zero;
            go.AddComponent<RectMask2D>();
            go.AddComponent<CorruptMapClocks>().Set(m, map);
            ck = go.transform;
        }
        if (ck.GetSiblingIndex() != root.childCount - 1) ck.SetAsLastSibling();
        if (ck.gameObject.activeSelf != showZones) ck.gameObject.SetActive(showZones);
    }

    private static void Graphic<T>(Transform parent, Minimap m, RawImage map) where T : CorruptMapGraphic
    {
        var go = new GameObject(typeof(T).Name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var r = (RectTransform)go.transform;
        Stretch(r);
        // Pivot at its own corner, like the clocks
        r.pivot = Vector2.zero;
        var g = go.AddComponent<T>();
        g.Map = m; g.Image = map;
    }

    private static void Stretch(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
    }
}

/// <summary>Common frame for the layers drawn over the map. They need the same
/// mapping from world position to graphic-local pixels, and the same queue of zones.</summary>
public abstract class CorruptMapGraphic : MaskableGraphic
{
    public Minimap Map;
    public RawImage Image;
    protected override void Awake() { base.Awake(); raycastTarget = false; }

    // About thirty times a second, on unscaled time, or at once when the map's
    // source rectangle or size has changed.
    private float next;
    private void LateUpdate()
    {
        if (Image != null && (Image.uvRect != lastUv || Image.rectTransform.rect.size != lastSize)) { lastUv = Image.uvRect; lastSize = Image.rectTransform.rect.size; }
        else if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 1f / 30f;
        SetVerticesDirty();
    }
    private Rect lastUv; private Vector2 lastSize;

    // Captured once per build so every zone is mapped consistently, and nothing is
    // drawn until the map has actual bounds
    protected Rect uv; protected Vector2 size; protected float half, world;
    protected bool Begin()
    {
        if (Map == null || Image == null) return false;
        uv = Image.uvRect; size = Image.rectTransform.rect.size;
        half = Map.m_textureSize / 2f; world = Map.m_pixelSize * Map.m_textureSize;
        return uv.width > 0f && uv.height > 0f;
    }
    protected Vector2 Gui(Vector2 w)
    {
        float u = (w.x / Map.m_pixelSize + half) / Map.m_textureSize;
        float vv = (w.y / Map.m_pixelSize + half) / Map.m_textureSize;
        return new Vector2((u - uv.xMin) / uv.width * size.x, (vv - uv.yMin) / uv.height * size.y);
    }
    // Pixels per metre on screen, from the live zoom.
    protected float PxPerMeter => size.x / (uv.width * world);
    // Whether any of one zone's drawing could land on the backing at all.
    protected bool Visible(CorruptMap.Entry e)
    {
        var c = Gui(e.Line.Center);
        float margin = e.Shape.Max * 1.1f * PxPerMeter;
        return c.x + margin > 0f && c.x - margin < size.x && c.y + margin > 0f && c.y - margin < size.y;
    }
}
