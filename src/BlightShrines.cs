/*
 * Places altars inside blight zones and gives them their look and behaviour. When a zone is
 * ensured, a seeded search picks dry spots away from the zone's edge, its altar and each other.
 * Each spot gets a persistent network object tagged with the zone's uid and a comma-separated pact
 * offer. The registered prefab holds only a network view and a Shrine. On start, each Shrine adds
 * a reddened ward stone copy cached on a hidden shelf, or shows only a light when no copy exists.
 * Using an altar opens the pact window, and a pick is passed to BlightPacts with the altar's
 * object id.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// Altars of the Pact.
//
// Altars placed inside a blight zone, each offering pacts drawn by
// BlightPacts. Until one is sealed the altar glows red; the local player
// picks a pact through the pact window and the server decides.
public static class BlightShrines
{
    public const string Name = "PT_BlightShrine";
    public static readonly int OfferKey = StringExtensionMethods.GetStableHashCode("pt_shrine_offer");
    public static readonly int TakenKey = StringExtensionMethods.GetStableHashCode("pt_shrine_taken");
    /// <summary>
    /// Set on the zone's object, not on altars, to mark that the zone's altars were placed.
    /// </summary>
    public static readonly int PlacedKey = StringExtensionMethods.GetStableHashCode("pt_blight_shrines");

    private static GameObject prefab;
    private static Transform shelf;
    private static GameObject look;
    /// <summary>
    /// Records that building the look was tried, so a failed copy is not tried again and later
    /// calls return null.
    /// </summary>
    private static bool looked;

    // One altar per blight.shrine.area of zone area, at least one and at
    // most blight.shrines.max.
    public static int Count(CorruptZones.Shape shape)
    {
        // Example: an area of 150000 with blight.shrine.area at 50000 gives 3 altars, clamped to
        // the cap. A tuned area below 1000 is raised to 1000, and a null shape gives one altar.
        float perFull = Mathf.Max(1000f, Tunables.Of("blight.shrine.area"));
        int cap = Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("blight.shrines.max")));
        return shape == null ? 1 : Mathf.Clamp(Mathf.RoundToInt(shape.Area / perFull), 1, cap);
    }

    /// <summary>
    /// An empty or missing offer yields an empty array, because empty entries are dropped.
    /// </summary>
    public static string[] Offer(ZDO z) =>
        (z?.GetString(OfferKey, "") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

    // A ward stone copy, stripped of its behaviours, physics and area
    // visuals, reddened and kept on the hidden shelf.
    private static GameObject Look()
    {
        // looked is set only once a scene exists, so calls made before the scene loads can try
        // again later.
        if (looked) return look;
        var zs = ZNetScene.instance;
        if (zs == null) return null;
        looked = true;
        try
        {
            var host = zs.GetPrefab("guard_stone") ?? zs.GetPrefab("piece_groundtorch_blue");
            if (host != null)
            {
                look = UnityEngine.Object.Instantiate(host, shelf);
                look.name = "PT_BlightShrine_Look";
                // Behaviours other than network views go first, then the network views, then rigid
                // bodies, leaving a bare mesh that does not act, sync or fall.
                foreach (var mb in look.GetComponentsInChildren<MonoBehaviour>(true))
                    if (!(mb is ZNetView)) UnityEngine.Object.DestroyImmediate(mb);
                foreach (var n in look.GetComponentsInChildren<ZNetView>(true))
                    UnityEngine.Object.DestroyImmediate(n);
                foreach (var rb in look.GetComponentsInChildren<Rigidbody>(true))
                    UnityEngine.Object.DestroyImmediate(rb);
                // Children named for spheres, areas, projectors, flashes or connections are hidden
                // and every other child is switched on, so only the stone's body shows.
                foreach (var child in look.GetComponentsInChildren<Transform>(true))
                {
                    var n = child.name.ToLowerInvariant();
                    if (n.Contains("sphere") || n.Contains("area") || n.Contains("projector")
                        || n.Contains("flash") || n.Contains("connect"))
                        child.gameObject.SetActive(false);
                    else child.gameObject.SetActive(true);
                }
                look.transform.localPosition = Vector3.zero;
                look.transform.localRotation = Quaternion.identity;
                Redden(look);
            }
        }
        catch (Exception e) { Plugin.Log?.LogWarning("[BlightShrine] look: " + e.Message); look = null; }
        Plugin.Log?.LogInfo("[BlightShrine] model: " + (look != null ? "ward stone copy" : "light only"));
        return look;
    }

    private static void Redden(GameObject v)
    {
        if (Env.Headless) return;
        BlightBlood.Redden(v);
        foreach (var r in v.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer) continue;
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                var m = mats[i];
                if (m == null) continue;
                // Each material is cloned, so the red tint never reaches the host prefab's shared
                // materials.
                var own = new Material(m) { name = "PT_BlightShrine_" + m.name };
                if (own.HasProperty("_EmissionColor"))
                {
                    var c = own.GetColor("_EmissionColor");
                    // Emission brightness is at least 0.6. An emission of (0.2, 0.3, 0.1) gives b
                    // = 0.6 and a colour of (0.96, 0.072, 0.048).
                    float b = Mathf.Max(0.6f, Mathf.Max(c.r, Mathf.Max(c.g, c.b)));
                    own.SetColor("_EmissionColor", new Color(b * 1.6f, b * 0.12f, b * 0.08f));
                }
                if (own.HasProperty("_Color"))
                {
                    var c = own.GetColor("_Color");
                    // The base colour shifts toward red and keeps its alpha: (0.5, 0.5, 0.5)
                    // becomes (0.65, 0.275, 0.25).
                    own.SetColor("_Color", new Color(
                        Mathf.Min(1f, c.r * 1.1f + 0.10f), c.g * 0.55f, c.b * 0.50f, c.a));
                }
                mats[i] = own;
            }
            // The array must be assigned back, because sharedMaterials hands out a copy.
            r.sharedMaterials = mats;
        }
    }

    // Places a zone's altars once, on dry ground away from the zone's
    // edge, its altar and each other.
    internal static void Ensure(ZDO zone)
    {
        // Requires a valid zone not yet marked placed, a registered prefab and a world generator.
        // Without a uid, the altars could not be linked to their zone.
        if (zone == null || !zone.IsValid() || zone.GetInt(PlacedKey, 0) != 0
            || prefab == null || ZDOMan.instance == null || WorldGenerator.instance == null) return;
        string uid = zone.GetString(BlightMist.UidKey, "");
        if (uid == "") return;
        // Marked before the search, so a zone that found fewer spots than wanted is never searched
        // again.
        zone.Set(PlacedKey, 1);

        var shape = new CorruptZones.Shape(
            zone.GetPosition(), zone.GetInt(CorruptZones.SeedKey, 0), zone.GetFloat(CorruptZones.RadiusKey, 225f));
        var altar = zone.GetVec3(BlightMist.AltarKey, shape.Center);
        // Seeded from the zone's seed, so the same zone gives the same spots, rotations and
        // offers.
        var rng = new System.Random(zone.GetInt(CorruptZones.SeedKey, 0) ^ 0x2F6B1C3);
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        var spots = new List<Vector3>();
        int wanted = Count(shape);
        // At least 200 tries, or 60 per wanted altar: five altars get 300 tries.
        for (int tries = 0; tries < Mathf.Max(200, 60 * wanted) && spots.Count < wanted; tries++)
        {
            float a = (float)rng.NextDouble() * Mathf.PI * 2f;
            // The square root spreads points evenly over the disc's area instead of crowding them
            // at the centre.
            float d = Mathf.Sqrt((float)rng.NextDouble()) * shape.Max;
            var p = shape.Center + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
            if (shape.Depth(p) < 18f) continue; // too close to the edge
            float gy = WorldGenerator.instance.GetHeight(p.x, p.z);
            // Spots less than 1 m above the water level count as wet and are skipped.
            if (gy < water + 1f) continue;
            p.y = gy;
            if (Flat(p - altar) < 30f) continue; // too close to the zone's altar
            bool apart = true;
            foreach (var other in spots) if (Flat(p - other) < 45f) { apart = false; break; }
            if (apart) spots.Add(p);
        }

        int proto = Name.GetStableHashCode();
        var nv = prefab.GetComponent<ZNetView>();
        foreach (var p in spots)
        {
            var z = ZDOMan.instance.CreateNewZDO(p, proto);
            if (z == null) continue;
            z.Persistent = true;
            z.Type = nv.m_type;
            z.SetPrefab(proto);
            z.SetRotation(Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f));
            // The uid lets each Shrine find its zone through BlightMist.Find. The offer is drawn
            // from the same seeded stream.
            z.Set(BlightMist.UidKey, uid);
            z.Set(OfferKey, Draw(rng));
        }
        Plugin.Log?.LogInfo($"[BlightShrine] {uid}: {spots.Count}/{wanted} Altars of the Pact");
    }

    /// <summary>
    /// Measures horizontal distance only, so slopes do not change the spacing.
    /// </summary>
    private static float Flat(Vector3 d) { d.y = 0f; return d.magnitude; }

    internal static string Draw(System.Random rng) => BlightPacts.Draw(rng);

    // Builds the altar prefab once and registers it with the scene.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    private static class Register
    {
        private static void Postfix()
        {
            try
            {
                if (prefab == null)
                {
                    // The shelf is an inactive object kept across scene loads, so the prefab and
                    // the look copy under it stay hidden and survive scene changes.
                    if (shelf == null)
                    {
                        var tpl = new GameObject("PT_BlightShrine_Template");
                        tpl.SetActive(false);
                        UnityEngine.Object.DontDestroyOnLoad(tpl);
                        shelf = tpl.transform;
                    }
                    var go = new GameObject(Name);
                    go.transform.SetParent(shelf, false);
                    go.AddComponent<ZNetView>().m_persistent = true;
                    go.AddComponent<Shrine>();
                    prefab = go;
                }
                // Registered on every scene start, while the prefab itself is built only once.
                Content.Prefab(prefab);
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[BlightShrine] " + e.Message); }
        }
    }

    // A pulsing red light until a pact is sealed, then a dim one.
    public sealed class Shrine : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView nview;
        private Light glow;
        private float phase;

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            // A random phase keeps the altars from pulsing in step.
            phase = UnityEngine.Random.value * 6f;
        }

        private void Start()
        {
            if (Env.Headless) return;
            var host = BlightShrines.Look();
            if (host != null && transform.Find("PT_BlightShrine_Look") == null)
            {
                var v = UnityEngine.Object.Instantiate(host, transform);
                v.name = "PT_BlightShrine_Look";
                v.SetActive(true);
                v.transform.localPosition = Vector3.zero;
                v.transform.localRotation = Quaternion.identity;
            }
            // Gives the altar a collider on the piece layer so it can be hovered and used, even
            // when no look copy exists.
            var c = gameObject.AddComponent<CapsuleCollider>();
            c.center = Vector3.up * 1.2f;
            c.height = 2.6f;
            c.radius = 0.7f;
            gameObject.layer = LayerMask.NameToLayer("piece");

            var lg = new GameObject("Glow");
            lg.transform.SetParent(transform, false);
            lg.transform.localPosition = Vector3.up * 2.4f;
            glow = lg.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.1f, 0.06f);
            glow.range = 18f;
            glow.intensity = 2.4f;
        }

        internal ZDO Zdo => nview != null && nview.IsValid() ? nview.GetZDO() : null;
        internal string Uid => Zdo?.GetString(BlightMist.UidKey, "") ?? "";
        internal string Taken => Zdo?.GetString(BlightShrines.TakenKey, "") ?? "";
        internal string[] Offers => BlightShrines.Offer(Zdo);
        private CorruptZone Zone => BlightMist.Find(Uid);

        private void Update()
        {
            if (glow == null) return;
            bool lit = Taken == "";
            // While unsealed, the intensity swings between 1.5 and 3.3 with a range of 18. Once
            // sealed, it holds at 0.35 with a range of 6.
            glow.intensity = lit ? 2.4f + 0.9f * Mathf.Sin(Time.time * 2.2f + phase) : 0.35f;
            glow.range = lit ? 18f : 6f;
        }

        public string GetHoverName() => L.Id("blight.shrine.name", "Altar of the Pact");
        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            string h = GetHoverName();
            string taken = Taken;
            if (taken != "")
                return h + "\n" + string.Format(L.Id("blight.shrine.taken", "Sealed: {0}"),
                    BlightPacts.Name(BlightPacts.Get(taken)));
            var z = Zone;
            if (z == null || z.State >= 3) return h; // finished zones leave nothing to seal
            return Localization.instance.Localize(h + "\n[<color=yellow><b>$KEY_Use</b></color>] "
                 + L.Id("blight.shrine.use", "Seal a Pact with the Blight"));
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's plain press counts; holding or the alternate use does
            // nothing.
            if (hold || alt || user != Player.m_localPlayer) return false;
            var player = (Player)user;
            // Pressing a sealed altar only repeats which pact was sealed and counts as handled.
            if (Taken != "") { player.Message(MessageHud.MessageType.Center,
                string.Format(L.Id("blight.shrine.taken", "Sealed: {0}"),
                    BlightPacts.Name(BlightPacts.Get(Taken))), 0, null); return true; }
            var z = Zone;
            // Returns false when the zone is gone or finished or no pacts were offered, so no
            // window opens.
            if (z == null || z.State >= 3 || Offers.Length == 0) return false;
            PassiveTree.UI.BlightPactWindow.Open(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>
        /// Only sends the request. The altar shows as sealed once TakenKey is set on its object.
        /// </summary>
        internal void Choose(int pick)
        {
            var z = Zdo;
            if (z != null) BlightPacts.Ask(z.m_uid, pick);
        }
    }
}
