/*
 * Turns MineRock5 rocks that carry AzuriteMark into veins of three kinds, whose kind, strike flag
 * and hardness factor live in the network object's ZDO so every peer reads the same values. Around
 * each DamageArea call on a vein, a per-thread counter is raised, and while it is above zero every
 * ItemDrop created on that thread is lifted to at least 0.3 above the ground. AzuriteFinish runs
 * after the same DamageArea and, once four areas are broken, breaks the rest and destroys the
 * vein. Its drops are created while the counter is still raised, because Harmony runs finalizers
 * after postfixes. AzuriteState polls each vein every half second. It settles and regrounds the
 * vein, rolls a one-time sky strike near the local player and, whenever the stored kind changes,
 * rescales area health and swaps materials and drop table.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>Marks a rock as an Azurite vein.</summary>
public class AzuriteMark : MonoBehaviour { }

/// <summary>Counts, on the swinging thread, while a vein's area is being damaged,
/// so the ore it drops meanwhile can be lifted above the ground.</summary>
[HarmonyPatch(typeof(MineRock5), nameof(MineRock5.DamageArea))]
static class AzuriteDropsAboveGround
{
    /// <summary>
    /// This is a count rather than a flag, so nested DamageArea calls on marked veins each add and
    /// remove exactly one. Being thread-static, it starts at zero on every thread.
    /// </summary>
    [System.ThreadStatic] internal static int inVein;

    /// <summary>
    /// __state remembers whether this call raised the counter, so the finalizer lowers it only
    /// then.
    /// </summary>
    static void Prefix(MineRock5 __instance, out bool __state)
    {
        __state = __instance != null && __instance.GetComponent<AzuriteMark>() != null;
        if (__state) inVein++;
    }

    /// <summary>
    /// The finalizer runs even when DamageArea throws, so the counter cannot stay raised. Returning
    /// the exception unchanged lets it propagate as before.
    /// </summary>
    static System.Exception Finalizer(System.Exception __exception, bool __state)
    {
        if (__state) inVein--;
        return __exception;
    }
}

[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.OnCreateNew),
              new[] { typeof(GameObject), typeof(bool) })]
static class AzuriteDropLift
{
    static void Prefix(GameObject go)
    {
        // Only drops spawned on this thread inside a vein's DamageArea are touched. All other item
        // creation passes through unchanged.
        if (AzuriteDropsAboveGround.inVein <= 0 || go == null || ZoneSystem.instance == null) return;

        Vector3 p = go.transform.position;
        float ground = ZoneSystem.instance.GetGroundHeight(p);
        // Only the height changes. With ground at 10, a drop at 9.5 moves to 10.3, while one at 11
        // stays put.
        if (p.y < ground + 0.3f) { p.y = ground + 0.3f; go.transform.position = p; }
    }
}

/// <summary>Once enough of a vein's areas are broken, the rest break with them,
/// each with its effect and its drops, and the vein is destroyed.</summary>
[HarmonyPatch(typeof(MineRock5), nameof(MineRock5.DamageArea))]
static class AzuriteFinish
{
    /// <summary>
    /// This is the number of areas at zero health that triggers the sweep. With six areas, three
    /// broken does nothing, and a fourth break takes down the remaining two.
    /// </summary>
    internal const int Enough = 4;
    /// <summary>
    /// This is set for the length of a sweep, so a DamageArea reached again while it runs returns
    /// at once instead of sweeping a second time.
    /// </summary>
    static bool busy;

    static void Postfix(MineRock5 __instance, HitData hit)
    {
        // m_allDestroyed is set at the end of a sweep, so a finished vein is never swept twice.
        if (busy || __instance == null || __instance.GetComponent<AzuriteMark>() == null ||
            __instance.m_allDestroyed) return;

        var nview = __instance.m_nview;
        // Only the owner of the network object performs the sweep, so the areas break and the ore
        // drops once, not once per peer.
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || __instance.m_hitAreas == null) return;

        int dead = 0;
        foreach (var area in __instance.m_hitAreas)
            if (area != null && area.m_health <= 0f) dead++;
        if (dead < Enough) return;

        busy = true;
        try
        {
            for (int i = 0; i < __instance.m_hitAreas.Count; i++)
            {
                var area = __instance.m_hitAreas[i];
                // Areas already at zero are skipped, so each area gets its effect and drops at
                // most once.
                if (area == null || area.m_health <= 0f) continue;
                area.m_health = 0f;

                // The effect and drops appear at the centre of the area's collider, or at the
                // rock's pivot when the area has none.
                Vector3 at = area.m_collider != null ? area.m_collider.bounds.center
                                                     : __instance.transform.position;
                // The index is the area's position in m_hitAreas. Sending it to everybody, this
                // peer included, keeps all copies of the vein in step.
                nview.InvokeRPC(ZNetView.Everybody, "RPC_SetAreaHealth", i, 0f);
                __instance.m_destroyedEffect.Create(at, Quaternion.identity);
                // Each remaining area rolls the drop table separately. Each item spawns within 0.3
                // of the area's centre and is then lifted by AzuriteDropLift, because the counter
                // is still raised.
                foreach (var item in __instance.m_dropItems.GetDropList())
                    ItemDrop.OnCreateNew(Object.Instantiate(item,
                        at + Random.insideUnitSphere * 0.3f, Quaternion.identity), false);
            }
            // Health is saved before the network object is destroyed. m_allDestroyed is set last,
            // so later calls on this instance stop at the first check.
            __instance.SaveHealth();
            nview.Destroy();
            __instance.m_allDestroyed = true;
        }
        finally { busy = false; }
    }
}

/// <summary>Keeps a vein's kind (plain, corrupted or divine) in step with its
/// look, hardness and drops, and rolls the sky strike that can turn a plain vein
/// divine when the local player comes near.</summary>
public class AzuriteState : MonoBehaviour
{
    /// <summary>
    /// These are the values stored under KindKey. They also index Ores and RuneVein.Hardness.
    /// </summary>
    public const int Plain_ = 0, Corrupted = 1, Divine = 2;
    const float StrikeRange = 30f;
    const float StrikeChance = 0.1f;
    /// <summary>
    /// In divine lands, nine misses in a row make the tenth roll certain, because 9 + 1 &gt;= 10.
    /// </summary>
    const int StrikeSure = 10;
    /// <summary>
    /// This key sits in the player's custom data, so the miss streak follows the player from vein
    /// to vein.
    /// </summary>
    const string DryKey = "pt.azurite.dry";
    const Heightmap.Biome DivineBiomes = Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands;
    const Heightmap.Biome HalfBiomes = Heightmap.Biome.Swamp | Heightmap.Biome.Mountain;
    /// <summary>
    /// This is the older true/false corrupted flag. SetKind keeps it in step, and KindOf falls back
    /// to it when no kind number is stored.
    /// </summary>
    public static readonly int Key = "pt_azurite_corrupt".GetStableHashCode();
    public static readonly int KindKey = "pt_azurite_kind".GetStableHashCode();
    /// <summary>The ore prefab dropped by each kind.</summary>
    static readonly string[] Ores = { "PT_Azurite", "PT_CorruptedAzurite", "PT_DivineAzurite" };
    /// <summary>The hardness factor the vein's hit points were last scaled by.</summary>
    static readonly int HpMultKey = "pt_azurite_hpmult".GetStableHashCode();
    public static readonly int StruckKey = "pt_azurite_struck".GetStableHashCode();
    /// <summary>
    /// Holds the ids of veins whose skipped roll has already been logged, so each one is logged
    /// once.
    /// </summary>
    static readonly HashSet<ZDOID> told = ZdoSession.Forget(new HashSet<ZDOID>());
    public static Material Plain, Corrupt, Holy;
    ZNetView nview;
    MineRock5 rock;
    /// <summary>
    /// next is the earliest time Update does work again. grounded counts the successful regrounds,
    /// at most two, and groundNext spaces them four seconds apart.
    /// </summary>
    float next;
    bool seen;
    int grounded;
    float groundNext;
    /// <summary>
    /// shown is the kind last applied to look, health and drops. Starting at -1 makes the first
    /// poll always apply it.
    /// </summary>
    int shown = -1;

    void Awake()
    {
        nview = GetComponent<ZNetView>();
        rock = GetComponent<MineRock5>();
        // A random start of up to half a second spreads out the work of veins that load together.
        next = Time.time + Random.value * 0.5f;
    }

    /// <summary>What kind of vein this is: plain, corrupted, or divine.</summary>
    public static int KindOf(GameObject vein)
    {
        // The ZNetView is looked up among the parents, so a child object of the vein gives the
        // same answer.
        var nview = vein != null ? vein.GetComponentInParent<ZNetView>() : null;
        if (nview == null || !nview.IsValid()) return Plain_;
        int stored = nview.GetZDO().GetInt(KindKey, -1);
        // A stored -1 means no kind number was ever written. Then the old flag decides: true gives
        // Corrupted, otherwise Plain. An invalid network object always reads as Plain.
        return stored >= 0 ? stored : (nview.GetZDO().GetBool(Key, false) ? Corrupted : Plain_);
    }

    /// <summary>For things written before kinds were numbers.</summary>
    public static bool IsCorrupt(GameObject vein) => KindOf(vein) == Corrupted;

    /// <summary>Stores the kind on the vein, claiming it first, and returns it.</summary>
    public static int SetKind(GameObject vein, int kind)
    {
        var nview = vein != null ? vein.GetComponentInParent<ZNetView>() : null;
        if (nview == null || !nview.IsValid()) return Plain_;
        // Ownership is claimed before writing, so the ZDO change is made by its owner. Without a
        // valid network object, Plain is returned whatever kind was asked for.
        if (!nview.IsOwner()) nview.ClaimOwnership();
        nview.GetZDO().Set(KindKey, kind);
        nview.GetZDO().Set(Key, kind == Corrupted);
        return kind;
    }

    /// <summary>For things written before kinds were numbers.</summary>
    public static bool Set(GameObject vein, bool corrupt) => SetKind(vein, corrupt ? Corrupted : Plain_) == Corrupted;

    /// <summary>Rolls once per vein, when the local player is near a plain one,
    /// whether the sky strikes it divine. In divine lands the misses in a row are
    /// counted on the player, and enough of them make the next roll certain.</summary>
    void Struck()
    {
        var p = Player.m_localPlayer;
        if (p == null || p.IsDead()) return;
        var z = nview.GetZDO();
        // The struck flag makes this a single roll per vein.
        if (z.GetBool(StruckKey, false)) return;
        // Only horizontal distance counts. 30 units is compared as 900 against the squared length,
        // so height differences do not matter.
        var away = p.transform.position - transform.position; away.y = 0f;
        if (away.sqrMagnitude > StrikeRange * StrikeRange) return;
        if (KindOf(gameObject) != Plain_) return;
        if (CorruptMap.InsideAny(transform.position)) { Skip("in the mist"); return; }
        float at = StrikeChanceAt(transform.position,
            Progress.Current?.Stats?.Get(Stat.DivineVeinChance) ?? 0f);
        // A vein skipped here or in the mist never gets its struck flag. It stays eligible if the
        // chance later rises, for example once the mastery bonus grows.
        if (at <= 0f) { Skip("biome before Swamp: no strike without the mastery here"); return; }
        if (!nview.IsOwner()) nview.ClaimOwnership();
        // The vein is marked as rolled before the roll, so a miss is final too.
        z.Set(StruckKey, true);

        var land = DivineLand(transform.position);
        p.m_customData.TryGetValue(DryKey, out string run);
        // A missing or unreadable streak reads as zero.
        int.TryParse(run, out int dry);
        // && binds before ||, so a sure strike needs divine land. Example: in Plains, with a
        // chance of 0.1 and a streak of 9, the vein is struck whatever the random value.
        bool hit = land && dry + 1 >= StrikeSure || Random.value < at;
        // The streak changes only in divine lands: it resets to 0 on a hit and grows by one on a
        // miss. Rolls elsewhere leave it alone.
        if (land) p.m_customData[DryKey] = hit ? "0" : (dry + 1).ToString();
        Plugin.Log?.LogInfo($"[Azurite vein] strike roll at {transform.position}: chance {at:0.###}, "
            + $"{(hit ? "divine" : "miss")}{(land ? ", no strike in a row " + (hit ? 0 : dry + 1) : "")}");
        if (!hit) return;

        SetKind(gameObject, Divine);
        Smite.Strike(Top());
        Plugin.Log?.LogInfo($"[Azurite vein] sky strike: divine at {transform.position}");
    }

    void Skip(string why)
    {
        // HashSet.Add is false for an id already present, so each vein's skip is logged once.
        if (told.Add(nview.GetZDO().m_uid))
            Plugin.Log?.LogInfo($"[Azurite vein] strike not rolled at {transform.position}: {why}");
    }

    /// <summary>Where a vein's top stands, wherever the prefab's pivot sits.</summary>
    public static Vector3 TopOf(GameObject vein)
    {
        var state = vein != null ? vein.GetComponent<AzuriteState>() : null;
        if (state != null) return state.Top();
        // Without AzuriteState, the result is one unit above the pivot. For a null vein it is
        // Vector3.zero.
        return vein != null ? vein.transform.position + Vector3.up : Vector3.zero;
    }

    Vector3 Top()
    {
        bool any = false;
        var bounds = new Bounds(transform.position, Vector3.zero);
        foreach (var mr in GetComponentsInChildren<MeshRenderer>())
        {
            // The bounds are seeded from the first renderer, not from the zero-size box at the
            // pivot, so a pivot lying outside the mesh does not stretch the union.
            if (!any) { bounds = mr.bounds; any = true; }
            else bounds.Encapsulate(mr.bounds);
        }
        // The result is the top of the combined renderer bounds, above their centre. With no
        // renderers it is one unit above the pivot.
        return any ? new Vector3(bounds.center.x, bounds.max.y, bounds.center.z) : transform.position + Vector3.up;
    }

    void Update()
    {
        if (Time.time < next || nview == null || !nview.IsValid() || rock == null) return;
        next = Time.time + 0.5f;

        // When AzuriteVeins.Settle returns false, nothing else is done this poll.
        if (!AzuriteVeins.Settle(nview)) return;
        // Regrounding happens only for veins flagged with SeededKey. Only successful calls count
        // toward the limit of two, and they are at least four seconds apart.
        if (grounded < 2 && Time.time >= groundNext && nview.GetZDO().GetBool(AzuriteVeins.SeededKey, false)
            && AzuriteVeins.Reground(nview))
        {
            grounded++;
            groundNext = Time.time + 4f;
        }
        // Once RuneStats.Seen returns true, it is not asked again for this vein.
        if (!seen) seen = RuneStats.Seen(gameObject, nview);
        Struck();

        int kind = KindOf(gameObject);
        // Health, look and drops are rebuilt only when the stored kind differs from the one last
        // applied.
        if (kind == shown) return;
        shown = kind;
        ScaleHealth(rock);
        var mat = kind == Divine ? Holy : kind == Corrupted ? Corrupt : Plain;
        // A kind whose material was never assigned keeps its current look, but health and drops
        // still update.
        if (mat != null)
        {
            if (rock.m_hitAreas != null)
                foreach (var area in rock.m_hitAreas)
                    if (area?.m_meshRenderer != null) area.m_meshRenderer.sharedMaterial = mat;
            if (rock.m_meshRenderer != null)
            {
                // sharedMaterials returns a copy of the array, so every slot is replaced and the
                // array is assigned back.
                var mats = rock.m_meshRenderer.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = mat;
                rock.m_meshRenderer.sharedMaterials = mats;
            }
        }
        // The kind is clamped before indexing, so an out-of-range stored value such as 5 drops
        // divine ore. If the prefab is missing, the old drop table stays.
        var ore = ZNetScene.instance?.GetPrefab(Ores[Mathf.Clamp(kind, 0, Ores.Length - 1)]);
        if (ore != null)
            rock.m_dropItems = new DropTable
            {
                m_drops = new System.Collections.Generic.List<DropTable.DropData> {
                    new DropTable.DropData { m_item = ore, m_stackMin = 1, m_stackMax = 2, m_weight = 1f }
                },
                m_dropMin = 1, m_dropMax = 1, m_dropChance = 0.75f,
            };
    }

    /// <summary>The strike chance a biome gives before the mastery's bonus.</summary>
    public static float BaseStrikeChance(Heightmap.Biome b)
    {
        // The biome is a flag value, so any overlap with a divine biome gives 0.1. Otherwise any
        // overlap with Swamp or Mountain gives 0.05, and every other biome gives 0.
        if ((b & DivineBiomes) != 0) return StrikeChance;
        return (b & HalfBiomes) != 0 ? 0.05f : 0f;
    }

    /// <summary>
    /// A negative bonus is ignored. Example: Swamp with a bonus of 0.02 gives 0.07. Without a
    /// WorldGenerator, the biome is the default value and the base chance is 0.
    /// </summary>
    public static float StrikeChanceAt(Vector3 at, float extra)
        => BaseStrikeChance(WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at) : default)
           + Mathf.Max(0f, extra);

    static bool DivineLand(Vector3 at)
        => WorldGenerator.instance != null && (WorldGenerator.instance.GetBiome(at) & DivineBiomes) != 0;

    /// <summary>
    /// Health is re-based from the last stored factor to the wanted one. Example: with 1 stored and
    /// 2 wanted, an area at 50 becomes 100. Going back to factor 1 later gives 100 * 1 / 2 = 50.
    /// Broken areas stay at 0, and only the owner rescales.
    /// </summary>
    public static void ScaleHealth(MineRock5 rock)
    {
        var nview = rock != null ? rock.GetComponent<ZNetView>() : null;
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || rock.m_hitAreas == null) return;
        float wanted = RuneVein.Hardness[Mathf.Clamp(KindOf(rock.gameObject), 0, 2)];
        float had = nview.GetZDO().GetFloat(HpMultKey, 1f);
        // Storing the wanted factor afterwards makes repeated calls do nothing until the kind
        // changes.
        if (Mathf.Approximately(wanted, had)) return;
        foreach (var area in rock.m_hitAreas)
            if (area != null && area.m_health > 0f) area.m_health *= wanted / had;
        rock.SaveHealth();
        nview.GetZDO().Set(HpMultKey, wanted);
    }

    [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.RPC_Damage))]
    static class HealthBeforeHit
    {
        /// <summary>
        /// Rescaling right before damage lands means a hit never meets health that was scaled for
        /// an older kind, even if Update has not polled since the kind changed.
        /// </summary>
        static void Prefix(MineRock5 __instance)
        {
            if (__instance.GetComponent<AzuriteMark>() != null) ScaleHealth(__instance);
        }
    }
}
