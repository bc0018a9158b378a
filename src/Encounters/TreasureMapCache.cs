// Buried Treasure chest: sits closed under the ground, tracks the terrain while buried, opens
// for a player holding its map and tosses its rolled loot out a few items at a time.
using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters;

public partial class TreasureMapCache : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// ZDO keys shared by every client. MapKey ties the chest to its map id, which MapId and Of
    /// read. RolledKey stops RollReward from generating loot twice. ItemsKey holds the loot still
    /// in the chest as a base64 inventory package, which Eject drains. KindsKey keeps the roll
    /// summary, and DigMarks sets DugKey.
    /// </summary>
    public const string MapKey = "pt.tmap.cache";       // which treasure map this is
    public const string RolledKey = "pt.tmap.rolled";   // rewards generated
    public const string ItemsKey = "pt.tmap.items";     // rewards packed in the chest
    public const string KindsKey = "pt.tmap.kinds";     // what got rolled
    public const string DugKey = "pt.tmap.dug";         // a dig has touched it

    // Encounter states.
    public const int Closed = 0;      // ground covers the lid - revealed by digging
    /// <summary>
    /// Every chest that has a ZDO adds itself here in Awake and removes itself in OnDestroy;
    /// DigMarks scans the list and Of searches it, and both skip null entries.
    /// </summary>
    public static readonly List<TreasureMapCache> All = new List<TreasureMapCache>();
    /// <summary>
    /// States are compared with &gt;= Taken in Show, the hover text and Interact, so every state
    /// from Taken up counts as opened.
    /// </summary>
    public const int Taken = 2;       // opened - loot is being tossed out
    public const int Empty = 3;       // nothing left in it

    private const string Model = "TreasureChest_meadows_buried";
    private const string Set = "prop-treasure-chest";

    private ZNetView nview;
    private GameObject chest;
    private GameObject lidOpen, lidClosed;
    private PropSet set;
    /// <summary>
    /// Per-client and not saved, so each machine plays the knock at most once while the chest stays
    /// loaded.
    /// </summary>
    private bool knocked;            // lid-knock played this session
    /// <summary>
    /// -1 makes the first Show call always apply a state, and marks that nothing was shown before,
    /// so the first switch is not animated.
    /// </summary>
    private int shownState = -1;
    private bool dugHere;            // a dig near it was seen on this machine
    private static GameObject prefab;
    private static Transform shelf;
    /// <summary>
    /// True if either the local flag or the shared ZDO flag is set; once true, Bury stops keeping
    /// the chest at depth and only lowers it onto a pit floor.
    /// </summary>
    public bool Dug => dugHere || (nview != null && nview.IsValid() && nview.GetZDO().GetBool(DugKey));
    /// <summary>
    /// Counted on this instance only and not stored in the ZDO, so it starts at zero each time the
    /// chest loads.
    /// </summary>
    public int Moves { get; private set; }           // times Bury() has moved it

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class RegisterPrefab
    {
        /// <summary>
        /// Runs on every ZNetScene.Awake. The template is built once and parked under an inactive
        /// shelf that survives scene loads, so its own components never wake, yet it is handed to
        /// Content.Prefab again for each new scene.
        /// </summary>
        private static void Postfix()
        {
            try
            {
                if (prefab == null)
                {
                    if (shelf == null)
                    {
                        var t = new GameObject("PoV_TreasureCache_Templates");
                        t.SetActive(false);
                        UnityEngine.Object.DontDestroyOnLoad(t);
                        shelf = t.transform;
                    }
                    var go = new GameObject("PoV_TreasureCache");
                    go.transform.SetParent(shelf, false);
                    var zn = go.AddComponent<ZNetView>();
                    // Persistent so the chest and its ZDO values are saved with the world.
                    zn.m_persistent = true;
                    zn.m_type = ZDO.ObjectType.Default;
                    go.AddComponent<TreasureMapCache>();
                    // The beacon only lasts while the chest is closed; Show destroys it on any
                    // other state and never adds it back.
                    go.AddComponent<Beacon>().m_range = Tunables.Of("tmap.beacon");
                    prefab = go;
                }
                Content.Prefab(prefab);
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[Maps] chest prefab: " + e.Message); }
        }
    }

    /// <summary>Marks every undug, closed chest within reach of a levelling, smoothing or
    /// lowering terrain op as dug, both locally and in its ZDO.</summary>
    [HarmonyPatch(typeof(TerrainOp), "Awake")]
    private static class DigMarks
    {
        private static void Prefix(TerrainOp __instance)
        {
            try
            {
                if (TerrainOp.m_forceDisableTerrainOps || __instance == null || All.Count == 0) return;
                var st = __instance.m_settings;
                if (st == null) return;
                // Only ops that level, smooth or lower the ground count; raising with a positive
                // delta and ops with none of these settings leave chests alone.
                if (!st.m_level && !st.m_smooth && !(st.m_raise && st.m_raiseDelta < 0f)) return;
                var p = __instance.transform.position;
                // Half a metre of slack past the op's radius: an op of radius 2 marks chests whose
                // lid is within 2.5 m horizontally.
                float reach = __instance.GetRadius() + 0.5f;
                foreach (var tc in All)
                {
                    if (tc == null || tc.Dug) continue;
                    if (tc.StateNow != 0) continue;
                    if (Utils.DistanceXZ(p, tc.LidTop) > reach) continue;
                    // A vertical window of 4 m keeps ops far above or below the lid, such as on a
                    // cliff, from marking the chest.
                    if (Mathf.Abs(p.y - tc.LidTop.y) > 4f) continue;
                    tc.dugHere = true;
                    var zd = tc.nview != null && tc.nview.IsValid() ? tc.nview.GetZDO() : null;
                    if (zd != null) zd.Set(DugKey, true);
                    Plugin.Log?.LogInfo($"[Maps] chest {tc.MapId}: dug at");
                }
            }
            catch (Exception e) { LogOnce.Say("[Maps]", "dig mark: " + e.Message, true); }
        }
    }

    public string MapId => nview != null && nview.IsValid() ? nview.GetZDO().GetString(MapKey, "") : "";
    public int StateNow => Encounter.State(nview);
    /// <summary>
    /// Never below 1: a stored level of 0, or no stored level, reads as 1.
    /// </summary>
    public int Level => nview != null && nview.IsValid()
        ? Mathf.Max(1, nview.GetZDO().GetInt("pt.enc.lvl", 1)) : 1;
    /// <summary>
    /// Awake shifts the model down so its highest point sits at the object's origin, so the origin
    /// is the lid's top.
    /// </summary>
    public Vector3 LidTop => transform.position;

    private string lastMove = "";
    public string LastMove => lastMove;
    /// <summary>
    /// Stays 0.8 when Awake finds no renderer; otherwise the measured height clamped to PitStep..2.
    /// </summary>
    public float Height { get; private set; } = 0.8f;   // measured off the model, not guessed

    public static TreasureMapCache Of(string id)
    {
        // Returns the first live chest with this map id, or null.
        foreach (var c in All) if (c != null && c.MapId == id) return c;
        return null;
    }

    private void Awake()
    {
        nview = GetComponent<ZNetView>();
        // Without a ZDO, as on the parked template, the component stays inert: no model, not in
        // All, no Tick.
        if (nview == null || nview.GetZDO() == null) return;

        // Built closed; falls back to the plain model when the prop set is missing.
        set = PropSet.Build(Set, transform, Vector3.zero, Quaternion.identity, 1f, null, "closed", false);
        if (set != null) chest = set.gameObject;
        else chest = Decor.Local(Model, transform, Vector3.zero, Quaternion.identity, Vector3.one);
        if (chest != null)
        {
            // Measure the real mesh so the top of the model sits at the cache's origin.
            float top = 0f, bottom = 0f; bool any = false;
            // Renderer bounds are in world space and are read while the model is still at local
            // zero, so top minus the origin's y is how far the model reaches above the origin.
            foreach (var r in chest.GetComponentsInChildren<Renderer>())
            {
                // Particle renderers are skipped because their bounds don't follow the chest's
                // shape.
                if (r is ParticleSystemRenderer) continue;
                // The first renderer sets both extents, so the 0 start values never get mixed into
                // the min and max.
                top = any ? Mathf.Max(top, r.bounds.max.y) : r.bounds.max.y;
                bottom = any ? Mathf.Min(bottom, r.bounds.min.y) : r.bounds.min.y;
                any = true;
            }
            if (any)
            {
                // Example: origin at y 30 and model top at 30.6 give a local y of -0.6, putting
                // the top at 30.
                chest.transform.localPosition = new Vector3(0f, transform.position.y - top, 0f);
                // A 0.1 m mesh gives a Height of 0.3 and a 2.5 m mesh gives 2.
                Height = Mathf.Clamp(top - bottom, PitStep, 2f);
            }
            // Includes inactive children so both lids are found whichever one the model starts
            // with showing; Show toggles them.
            foreach (var t in chest.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "woodchesttop_open") lidOpen = t.gameObject;
                else if (t.name == "woodchesttop_closed") lidClosed = t.gameObject;
            }
        }
        All.Add(this);
        // The random first delay spreads out the ticks of chests that load together; after that
        // each ticks every half second.
        InvokeRepeating(nameof(Tick), UnityEngine.Random.Range(0.2f, 0.6f), 0.5f);
    }

    private void OnDestroy() => All.Remove(this);

    /// <summary>Terrain height at p.</summary>
    private static bool GroundAt(Vector3 p, out float h)
    {
        // h is 0 whenever the result is false.
        h = 0f;
        var hm = Heightmap.FindHeightmap(p);
        // False where no heightmap covers p, as in unloaded terrain; callers then treat the ground
        // as unknown.
        return hm != null && hm.GetWorldHeight(p, out h);
    }

    internal const float Tol = 0.05f;    // a model doesn't sit on the ground at the cm level
    internal const float PitStep = 0.3f; // smallest height difference that counts
    internal const float Ring = 3f;      // how far out the pit test samples the ground

    private float nextBurst;

    public bool Exposed()
    {
        // The ground at the lid must be at most a little above it, and at least three of four
        // points around it must not stand much higher.
        float a = LidTop.y;
        float under;
        // The centre fails if the ground stands more than 0.12 m over the lid or cannot be read.
        if (!GroundAt(LidTop, out under) || under > a + 0.12f) return false;
        int over = 0;
        for (int i = 0; i < 4; i++)
        {
            // Four samples 0.35 m out, 90° apart, turned 0.4 rad. With the lid at 10.00, a sample
            // at 10.20 counts and one at 10.30 does not; three of four must count.
            float h = i * Mathf.PI / 2f + 0.4f;
            if (GroundAt(LidTop + new Vector3(Mathf.Cos(h), 0f, Mathf.Sin(h)) * 0.35f, out float g)
                && g <= a + 0.25f) over++;
        }
        return over >= 3;
    }

    /// <summary>How much ground there is over the lid, in metres. Zero is open; -1 means no
    /// ground reading.</summary>
    public float Cover()
    {
        if (!GroundAt(LidTop, out float tip)) return -1f;
        // Ground 10.5 over a lid at 10.2 gives 0.3; ground below the lid gives 0.
        return Mathf.Max(0f, tip - LidTop.y);
    }

    /// <summary>
    /// Every client shows the state and may knock. After that, non-owners only copy the position
    /// from the ZDO, while the owner keeps a closed chest buried or hands out the loot of a taken
    /// one.
    /// </summary>
    private void Tick()
    {
        if (nview == null || !nview.IsValid()) return;
        int s = StateNow;
        Show(s);
        // The knock needs a closed, exposed chest within 8 m horizontally of the local player.
        if (!knocked && s == Closed && Player.m_localPlayer != null
            && Utils.DistanceXZ(Player.m_localPlayer.transform.position, LidTop) < 8f && Exposed())
        {
            knocked = true;
            Fx("sfx_wood_hit", LidTop);
        }
        // Only the owner moves the chest or rolls and drops loot; everyone else follows the ZDO
        // position.
        if (!nview.IsOwner()) { Follow(); return; }
        if (s == Closed) Bury();
        if (s == Taken) Eject();
    }

    /// <summary>Keeps a closed chest at its depth as the terrain changes. Owner only.</summary>
    private void Bury()
    {
        // Without a ground reading the chest stays where it is.
        if (!GroundAt(LidTop, out float g)) return;
        float lid = LidTop.y;

        float target = lid;
        string reason = null;

        if (Dug)
        {
            // A dug chest only sinks when the floor lies more than Tol below its bottom, and then
            // rests its bottom on the floor. With the lid at 10 and Height 0.8, ground at 9.1
            // moves the lid to 9.9; ground at 9.18 leaves it. It never rises again.
            if (g < lid - Height - Tol)
            {
                target = g + Height;
                reason = "dug from under: down to the pit's floor";
            }
        }
        else
        {
            // Undug, the lid is held a tunable depth below the ground: ground that rises more than
            // Tol lifts it.
            float want = g - Tunables.Of("tmap.depth");
            if (want > lid + Tol)
            {
                target = want;
                reason = "the ground rose";
            }
            else if (want < lid - Tol)
            {
                // Lower ground pulls it down when the ground has fallen below the chest's bottom,
                // or when the spot is not a hollow. A local hollow that is still above the bottom
                // leaves the chest in place.
                bool out_ = g < lid - Height;
                if (out_ || !Pit(g)) { target = want; reason = out_ ? "it hung over the ground" : "the ground is lower around it"; }
            }
        }

        // Changes within the Tol band leave the chest where it is.
        if (reason == null) return;

        var p = new Vector3(LidTop.x, target, LidTop.z);
        Plugin.Log?.LogInfo($"[Maps] chest {MapId} at {p.x:0},{p.z:0}: {reason} - lid {lid:0.00} -> {target:0.00} (ground {g:0.00})");
        transform.position = p;
        // Written to the ZDO so that non-owners pick it up in Follow.
        nview.GetZDO().SetPosition(p);
        Moves++;
        lastMove = reason;
    }

    private bool Pit(float under)
    {
        // Samples the ground at eight points on a ring of radius Ring and skips the ones it cannot
        // read; with none read, it is not a pit.
        float sum = 0f; int n = 0;
        for (int i = 0; i < 8; i++)
        {
            float a = i * Mathf.PI / 4f;
            if (GroundAt(LidTop + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Ring, out float h)) { sum += h; n++; }
        }
        // A ring average of 10.4 over ground of 10.0 at the lid gives 0.4, which is at least
        // PitStep, so it is a pit.
        return n > 0 && sum / n - under >= PitStep;
    }

    /// <summary>Forgets the local dig mark.</summary>
    internal void Undig() { dugHere = false; }

    private void Follow()
    {
        var z = nview.GetZDO().GetPosition();
        // 0.0004 is 2 cm squared; smaller drifts are ignored.
        if ((z - transform.position).sqrMagnitude > 0.0004f)
            transform.position = z;
    }

    private void Show(int s)
    {
        // Called every tick, but does its work only when the state changes.
        if (s == shownState) return;
        bool seen = shownState >= 0;
        shownState = s;
        if (s != Closed) { var bk = GetComponent<Beacon>(); if (bk != null) Destroy(bk); }
        bool opened = s >= Taken;
        // Animated only when a state was already shown and the level has been loaded more than 5
        // s, so chests that load in already open show it at once.
        if (set != null) set.Show(opened ? "open" : "closed", seen && Time.timeSinceLevelLoad > 5f);
        if (lidOpen != null) lidOpen.SetActive(opened);
        if (lidClosed != null) lidClosed.SetActive(!opened);
    }

    /// <summary>Rolls a buried treasure's contents from the general loot tables.</summary>
    public static List<ItemDrop.ItemData> Roll(Player p, string id, Vector3 pos, int level, int seed,
        out string kinds)
    {
        // Every random choice below comes from this seed, so a given seed and context give the
        // same contents.
        System.Random rng = new System.Random(seed);
        var ctx = EncounterLoot.Context(p, "tmap:" + id, pos, level,
            Tunables.Of("tmap.quantity"), Tunables.Of("tmap.rarity"), "dungeon-chest");
        ctx.Quantity *= Mathf.Max(0f, Tunables.Of("tmap.bounty"));  // a buried prize pays more
        // the number of rolls scales with quantity
        float n = Tunables.Of("tmap.rolls") * Mathf.Max(0f, ctx.Quantity);
        // Rolls are the whole part of n plus one more with a chance equal to its fraction, and
        // never fewer than 2. n = 3.4 gives 3 rolls, or 4 with a 40% chance; a bounty of 0 gives
        // 2.
        int rolls = Mathf.Max(2, Mathf.FloorToInt(n) + (rng.NextDouble() < n - Mathf.Floor(n) ? 1 : 0));
        // A second context whose quantity is set to 1, so accessory and material rolls each give
        // one item that bounty does not scale.
        var drux = EncounterLoot.Context(p, "tmap:" + id, pos, level, 0f,
            Tunables.Of("tmap.rarity"), "dungeon-chest");
        drux.Quantity = 1f;
        var uniques = LootDrops.UniquesFor(ctx, null);
        float uniqueChance = LootCatalog.UniqueChance * (1f + LootRoller.Curve(ctx.Rarity))
            * Mathf.Max(0f, Tunables.Of("tmap.unique"));
        var rewards = new List<LootDrops.Reward>();     // gear/currency/uniques, materialized below
        var direct = new List<ItemDrop.ItemData>();     // materials/accessories, already items
        int g = 0, c = 0, m = 0, a = 0, u = 0, drucks = 0;
        for (int i = 0; i < rolls; i++)
        {
            // the first roll is gear, the second currency, the rest are picked
            int k = i == 0 ? 0 : i == 1 ? 1 : Pick(rng);
            // Gear tries a unique first, then regular gear, then an accessory; if all fail, it
            // falls through to currency.
            if (k == 0)
            {
                LootDrops.Reward b = null;
                if (uniques.Count > 0 && rng.NextDouble() < uniqueChance)
                {
                    b = LootDrops.UniqueOf(uniques, rng);
                    if (b != null) u++;
                }
                if (b == null) b = LootDrops.GearFor(ctx, null, rng);
                if (b != null) { rewards.Add(b); g++; continue; }
                var acc = EncounterLoot.Roll(EncounterLoot.Kind.Accessories, drux, 1, rng);
                if (acc.Count > 0) { direct.AddRange(acc); g++; continue; }
                k = 1;
            }
            // A roll for materials that yields none also falls through to currency.
            if (k == 2)
            {
                var mats = EncounterLoot.Roll(EncounterLoot.Kind.Materials, drux, 1, rng);
                if (mats.Count > 0) { direct.AddRange(mats); m++; continue; }
                k = 1;
            }
            // These rolls make no item yet; after the loop they add up to one coin stack, 1.5 per
            // roll.
            if (k == 3) { drucks++; c++; continue; }
            // Currency that rolls null adds nothing, but the roll is still used up.
            var drucReward = LootDrops.CurrencyFor(ctx, rng);
            if (drucReward != null) { rewards.Add(drucReward); a++; }
        }
        // Generated rewards come first, then direct items; a coin stack is put at the front.
        var items = LootDrops.Materialize(ctx, rewards, rng);
        items.AddRange(direct);
        if (drucks > 0)
        {
            var coin = EncounterLoot.Coins(level, 1.5f * drucks, rng);
            if (coin != null) items.Insert(0, coin);
        }
        // gold counts the coin rolls and currency counts the currency rewards that were made.
        kinds = $"rolls:{rolls},gear:{g},currency:{a},metal:{m},gold:{c},unique:{u}";
        return items;
    }

    /// <summary>Rolls the contents from the treasure table of the map's kind; null when the kind
    /// is unknown or has no table.</summary>
    public static List<ItemDrop.ItemData> RollKind(Player p, TreasureMaps.Record rec, out string kinds)
    {
        kinds = null;
        // Null tells RollReward to fall back to Roll.
        if (rec == null || !TreasureMapKinds.Known(rec.Kind) || LootDrops.TreasureTable(rec.Kind) == null)
            return null;
        System.Random rng = new System.Random(rec.Seed);

        var ctx = EncounterLoot.Context(p, "tmap:" + rec.Id, rec.Pos, rec.Level,
            Tunables.Of("tmap.quantity"), Tunables.Of("tmap.rarity"), "chest");
        ctx.Quantity *= Mathf.Max(0f, Tunables.Of("tmap.bounty"));
        var rewards = LootDrops.TreasureRewards(rec.Kind, ctx, rng);
        var items = LootDrops.Materialize(ctx, rewards, rng);
        kinds = $"kind:{rec.Kind},rewards:{items.Count}";
        return items;
    }

    private static int Pick(System.Random r)
    {
        // Gives gear 40%, currency 30%, materials 15%, coins 15%.
        double d = r.NextDouble() * 100;
        if (d < 40) return 0;
        if (d < 70) return 1;
        if (d < 85) return 2;
        return 3;
    }

    /// <summary>Rolls the loot once and packs it into the chest's ZDO.</summary>
    private void RollReward()
    {
        var zd = nview.GetZDO();
        // Rolled chests keep their packed loot, so a second call changes nothing.
        if (zd.GetBool(RolledKey)) return;
        var rec = TreasureMaps.Get(MapId);
        List<ItemDrop.ItemData> items;
        string kinds;
        if (rec == null)
        {
            // Without a map record, the seed joins the map id's stable hash with this chest's ZDO
            // id.
            items = Roll(Player.m_localPlayer, MapId, LidTop, Level,
                MapId.GetStableHashCode() ^ nview.GetZDO().m_uid.GetHashCode(), out kinds);
        }
        else
        {
            items = RollKind(Player.m_localPlayer, rec, out kinds)
                    ?? Roll(Player.m_localPlayer, rec.Id, rec.Pos, rec.Level, rec.Seed, out kinds);
        }

        var carrier = new Inventory("tmap", null, 8, 8);
        foreach (var it in items) carrier.AddItem(it);
        var pkg = new ZPackage();
        carrier.Save(pkg);
        // Packed into the ZDO so Eject can work from it on later ticks, or on whichever client
        // owns the chest later.
        zd.Set(ItemsKey, pkg.GetBase64());
        zd.Set(KindsKey, kinds);
        // Set only after the items and the summary are written.
        zd.Set(RolledKey, true);
        Plugin.Log?.LogInfo($"[Maps] treasure {MapId} lvl {Level}{(rec == null ? " (no map record)" : "")}: {items.Count} rewards ({kinds})");
    }

    /// <summary>Opens it: rolls the loot on the first tick, then lifts it out two items at a
    /// time until the chest is empty.</summary>
    private void Eject()
    {
        var zd = nview.GetZDO();
        // The first owner tick of a taken chest rolls the loot, plays the opening effects and
        // waits 0.7 s before the first batch.
        if (!zd.GetBool(RolledKey))
        {
            RollReward();
            nextBurst = Time.time + 0.7f;
            Fx("sfx_chest_open", LidTop);
            Fx("vfx_spawn_small", LidTop + Vector3.up * PitStep);
            return;
        }
        if (Time.time < nextBurst) return;
        var carrier = new Inventory("tmap", null, 8, 8);
        string saved = zd.GetString(ItemsKey, "");
        if (saved.Length > 0) carrier.Load(new ZPackage(saved));
        var remaining = carrier.GetAllItems();
        // Once nothing is left, the state becomes Empty, so later ticks stop calling Eject.
        if (remaining.Count == 0) { zd.Set("pt.enc.state", Empty); return; }

        var batch = new List<ItemDrop.ItemData>();
        // Takes up to two items at a time from the end of the list.
        for (int i = 0; i < 2 && remaining.Count > 0; i++)
        {
            var item = remaining[remaining.Count - 1];
            carrier.RemoveItem(item);
            batch.Add(item);
        }
        var pkg = new ZPackage();
        carrier.Save(pkg);
        // The smaller inventory is saved before the batch is spawned, so the ZDO no longer lists
        // the items that drop here.
        zd.Set(ItemsKey, pkg.GetBase64());

        LootDrops.SpawnFresh(LidTop + Vector3.up * 0.4f, batch);
        Fx("sfx_lootspawn", LidTop);
        nextBurst = Time.time + 0.55f;
    }

    private static void Fx(string prefab, Vector3 at)
    {
        var p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        // Plays nothing if the scene or the named prefab is missing.
        if (p != null) UnityEngine.Object.Instantiate(p, at, Quaternion.identity);
    }

    /// <summary>The unread map item this player carries for the given treasure, from this
    /// world.</summary>
    public static ItemDrop.ItemData MapIn(Player p, string id)
    {
        if (p == null || string.IsNullOrEmpty(id)) return null;
        // Returns the first matching item in inventory order.
        foreach (var it in p.GetInventory().GetAllItems())
            if (TreasureMaps.IsMap(it) && !TreasureMaps.IsRead(it)
                && TreasureMaps.IdOf(it) == id && TreasureMaps.InThisWorld(it)) return it;
        return null;
    }

    public float GetHoverOffset() => 0f;
    public string GetHoverName() => L.Id("enc.tmap.chest", "Buried Chest");
    /// <summary>
    /// Items cannot be used on the chest.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
