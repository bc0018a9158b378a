/*
 * Tracks which dungeons the local player has cleared and which bosses they have beaten, and turns
 * both into point totals. Tick runs on a timer. It finds the dungeon generator or interior
 * location around the player and waits until the same key has held for a settling time. Once the
 * living creatures and unsprung spawners there fall to a tunable share, it writes a world key
 * built from the rounded position, plus a kind key. Recount gathers the earned clear keys across
 * worlds through WorldKeys, buckets them by kind and applies the per-kind limit; the point
 * properties then apply the configured caps and ratios. A boss counts as won when its final-phase
 * unique key was gained after the reset baseline, or when the profile's kill count passed a stored
 * baseline; Harmony patches feed hits, kills, spawns and the unique-key queue into this shared
 * static state.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// продвижение за подземелья и боссов. Зачищенное подземелье записывается ключом мира,
/// победа над боссом помнится на персонаже
/// </summary>
public static class Dungeons
{
    /// <summary>
    /// Clear keys are this prefix followed by the rounded x and z, for example "pov_dng_120_-340";
    /// TotalKey shares the prefix, so PaysPoints has to exclude it.
    /// </summary>
    const string KeyPrefix = "pov_dng_";
    // число подземелий в мире, его считает и пишет хозяин мира
    const string TotalKey = "pov_dng_total";
    /// <summary>
    /// Kind keys are this prefix, the clear's coordinate id, a space and the kind; Recount and
    /// FillKinds read them to sort clears into kinds.
    /// </summary>
    const string KindPrefix = "pov_dngk_";
    /// <summary>
    /// Greatest horizontal distance between a clear position and a location for KindAt to adopt
    /// that location's kind; it is compared squared, against values from Flat.
    /// </summary>
    const float KindReach = 96f;
    /// <summary>
    /// Dungeon locations indexed by ZoneKey of their zone; rebuilt whenever the count of location
    /// instances differs from kindLocations.
    /// </summary>
    static Dictionary<long, List<KindSpot>> kindByZone;
    struct KindSpot { public Vector3 Pos; public string Kind; }
    /// <summary>
    /// Time and position of the local player's latest hit on a boss of a given name, kept per name
    /// in ownHits for LiveKillCredits.
    /// </summary>
    struct OwnHit { public float At; public Vector3 Where; }

    /// <summary>
    /// Keys that KeyOf writes for generators below Elsewhere; Repair turns the ones lying near
    /// dungeon locations into clear keys.
    /// </summary>
    const string PoiPrefix = "pov_poi_";
    const string PoiTotalKey = "pov_poi_total";
    /// <summary>
    /// Seconds between Tick's checks around the player.
    /// </summary>
    const float CheckEvery = 3f;
    /// <summary>
    /// Seconds the same key must stay current before IsCleared(Bounds) is tested.
    /// </summary>
    const float SettleTime = 5f;
    /// <summary>
    /// Height above which a generator or a player counts as inside an interior.
    /// </summary>
    const float Elsewhere = 1000f;
    /// <summary>
    /// Key under watch and the time it became current; reset to null whenever the player leaves the
    /// place, is teleporting, or the key already exists.
    /// </summary>
    static string settledKey;
    static float settledAt;
    /// <summary>
    /// Next times Tick checks the player, the server recounts the total, and FillKinds may run
    /// again without a change of stamp.
    /// </summary>
    static float nextCheck;
    static float nextTotal;
    static float nextKinds;
    /// <summary>
    /// Results cached by Recount: clears from all worlds, clears in this world, and the
    /// per-kind-limited count.
    /// </summary>
    static int clearedNow;
    static int clearedHere;
    static int countedNow;
    static float recountAt;
    /// <summary>
    /// Start at -1 so the first Announce only records a baseline and shows no notification.
    /// </summary>
    static int seenBosses = -1;
    static int seenDungeons = -1;
    /// <summary>
    /// Location count behind the last total, and the WorldKeys stamp FillKinds last worked from.
    /// </summary>
    static int countedFrom = -1;
    static int kindsFor = -1;

    /// <summary>
    /// Location prefabs treated as dungeons in addition to the configured list and the interiors
    /// entered this session.
    /// </summary>
    static readonly HashSet<string> Known = new()
    {
        "Crypt2", "Crypt3", "Crypt4", "SunkenCrypt4", "MountainCave02",
        "Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2",
        "MorgenHole1", "MorgenHole2", "MorgenHole3", "MorkBorg", "TheHole01",
        "Hildir_crypt", "Hildir_cave"
    };
    /// <summary>
    /// Prefab names of interior locations the player has stood in; IsDungeonLocation accepts them
    /// from then on.
    /// </summary>
    static readonly HashSet<string> entered = new();

    /// <summary>
    /// Instance count the kindByZone index was built from; -1 forces the first build.
    /// </summary>
    static int kindLocations = -1;
    /// <summary>
    /// Clears per kind from the last Recount, before the per-kind limit is applied.
    /// </summary>
    static readonly Dictionary<string, int> perKindNow = new();

    /// <summary>
    /// True for clear keys only; the total key starts with the same prefix and is ruled out by the
    /// second test.
    /// </summary>
    internal static bool PaysPoints(string name)
       => name != null && name.StartsWith(KeyPrefix, System.StringComparison.Ordinal)
         && !name.StartsWith(TotalKey, System.StringComparison.Ordinal);

    internal static bool KindKey(string name)
       => name != null && name.StartsWith(KindPrefix, System.StringComparison.Ordinal);

    /// <summary>
    /// Locations with no icon id fall into "dungeon-generic", which Recount never limits per kind.
    /// </summary>
    public static string KindOf(string prefab) => MapSight.DungeonIconId(prefab) ?? "dungeon-generic";

    /// <summary>
    /// Packs x into the high 32 bits and y into the low ones; the cast to uint keeps a negative y
    /// from sign-extending, so (1, -1) gives 0x1FFFFFFFF.
    /// </summary>
    static long ZoneKey(Vector2s z) => ((long)z.x << 32) ^ (uint)z.y;

    /// <summary>
    /// Buffers reused by Registry.Live so the periodic scans do not allocate new lists.
    /// </summary>
    static readonly List<DungeonGenerator> genBuf = new();
    static readonly List<SpawnArea> areaBuf = new();
    static readonly List<CreatureSpawner> spawnerBuf = new();
    /// <summary>
    /// WorldKeys stamp at the last Recount; -1 makes the first call recount.
    /// </summary>
    static int keysSeen = -1;
    /// <summary>
    /// Biome by clear key, cached for the session, including the default biome when parsing fails.
    /// </summary>
    static readonly Dictionary<string, Heightmap.Biome> dungeonBiome = new();

    // вид места у точки: сперва по индексу зон с подземельями, затем по местам с внутренностью
    static string KindAt(ZoneSystem zs, Vector3 pos)
    {
        // best stays null and bestD stays at KindReach squared until some spot is closer, so
        // nothing beyond 96 units can win; the location pass below must then beat whatever
        // distance the zone pass found.
        string best = null;
        float bestD = KindReach * KindReach;
        if (zs.m_locationInstances != null && zs.m_locationInstances.Count > 0)
        {
            // Rebuilt when the instance count changes, so locations generated later enter the
            // index.
            if (kindByZone == null || kindLocations != zs.m_locationInstances.Count)
            {
                kindByZone = new Dictionary<long, List<KindSpot>>();
                kindLocations = zs.m_locationInstances.Count;
                foreach (var inst in new List<ZoneSystem.LocationInstance>(zs.m_locationInstances.Values))
                {
                    string prefab = inst.m_location?.m_prefabName;
                    if (string.IsNullOrEmpty(prefab)) continue;
                    // Keeps only locations that have a dungeon icon id or are accepted by
                    // IsDungeonLocation.
                    if (MapSight.DungeonIconId(prefab) == null && !IsDungeonLocation(prefab)) continue;
                    var key = ZoneKey(ZoneSystem.GetZone(inst.m_position));
                    if (!kindByZone.TryGetValue(key, out var spots))
                        kindByZone[key] = spots = new List<KindSpot>(1);
                    spots.Add(new KindSpot { Pos = inst.m_position, Kind = KindOf(prefab) });
                }
            }
            // Searches the 3x3 block of zones around pos, so a spot just across a zone border
            // still counts when it lies within reach.
            var zone = ZoneSystem.GetZone(pos);
            for (int dx = -1; dx <= 1; dx++)
            for (int dz = -1; dz <= 1; dz++)
            {
                if (!kindByZone.TryGetValue(ZoneKey(new Vector2s(zone.x + dx, zone.y + dz)), out var spots)) continue;
                foreach (var spot in spots)
                {
                    float d = Flat(spot.Pos, pos);
                    if (d < bestD) { bestD = d; best = spot.Kind; }
                }
            }
            // A zone hit wins; otherwise the loaded interior locations are searched with the same
            // distance limit.
            if (best != null) return best;
        }
        // чего нет в зонах: места с внутренностью, дошедшие до игрока
        foreach (var loc in Location.s_allLocations)
        {
            // Any interior location qualifies here, so one without an icon id yields
            // "dungeon-generic" rather than null.
            if (loc == null || !loc.m_hasInterior) continue;
            float d = Flat(loc.transform.position, pos);
            if (d >= bestD) continue;
            bestD = d;
            best = KindOf(Utils.GetPrefabName(loc.gameObject));
        }
        return best;
    }

    /// <summary>
    /// Returns null without a zone system; otherwise gives the kind KindAt would pick for pos.
    /// </summary>
    internal static string KindAtForTest(Vector3 pos)
    {
        if (ZoneSystem.instance == null) return null;
        return KindAt(ZoneSystem.instance, pos);
    }

    /// <summary>
    /// Squared horizontal distance with y ignored, so callers compare it against squared radii;
    /// positions parsed from keys have y at zero.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return dx * dx + dz * dz;
    }

    /// <summary>
    /// Reads the text after the prefix up to the first space as x_z, so "pov_dng_120_-340 crypt"
    /// gives (120, 0, -340); anything other than two integers returns false with pos at zero.
    /// </summary>
    static bool TryKeyPos(string key, string prefix, out Vector3 pos)
    {
        pos = Vector3.zero;
        var xz = key.Substring(prefix.Length).Split(' ')[0].Split('_');
        if (xz.Length != 2 || !int.TryParse(xz[0], out var x) || !int.TryParse(xz[1], out var z)) return false;
        pos = new Vector3(x, 0, z);
        return true;
    }

    /// <summary>сколько подземелий одного вида засчитываются, ноль — без предела</summary>
    public static int PerKind => Plugin.DungeonsPerKind == null ? 0 : Mathf.Max(0, Plugin.DungeonsPerKind.Value);

    /// <summary>
    /// Runs Recount first; kinds never seen return 0, and the count is not cut to PerKind.
    /// </summary>
    public static int ClearedOfKind(string kind)
    {
        Recount();
        return perKindNow.TryGetValue(kind, out var n) ? n : 0;
    }

    /// <summary>
    /// True only when a limit is set and reached: with PerKind 2, three cleared crypts make it
    /// full, while PerKind 0 never does.
    /// </summary>
    public static bool KindFull(string kind)
    {
        return PerKind > 0 && ClearedOfKind(kind) >= PerKind;
    }

    /// <summary>
    /// Parses integer coordinates from the key and asks WorldGenerator for the biome there; a bad
    /// key or a missing generator caches the default biome.
    /// </summary>
    static Heightmap.Biome BiomeOfKey(string key)
    {
        if (dungeonBiome.TryGetValue(key, out var hit)) return hit;
        var b = default(Heightmap.Biome);
        var xz = key.Substring(KeyPrefix.Length).Split('_');
        if (xz.Length == 2
         && float.TryParse(xz[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var x)
         && float.TryParse(xz[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var z))
        {
            var wg = WorldGenerator.instance;
            if (wg != null) b = wg.GetBiome(x, z);
        }
        dungeonBiome[key] = b;
        return b;
    }

    // пересчёт, когда поменялись ключи мира, и не чаще раза в две секунды иначе
    static void Recount()
    {
        var zs = ZoneSystem.instance;
        if (zs == null) return;
        // Stamp mixes the key version with the copy stamp; a recount happens when it changes, or
        // when two seconds have passed since the last one.
        int stamp = WorldKeys.Version * 397 ^ WorldKeys.CopyStamp;
        if (stamp == keysSeen && Time.unscaledTime < recountAt) return;
        keysSeen = stamp;
        recountAt = Time.unscaledTime + 2f;

        int cleared = 0, here = 0;
        var kindOf = new Dictionary<string, string>();
        // Clear and kind keys this player holds in every world; Here marks those of the current
        // world.
        var earned = WorldKeys.EarnedAll(Player.m_localPlayer);
        foreach (var e in earned)
        {
            // First pass: kind keys indexed by world and coordinate id, so equal coordinates in
            // different worlds do not share a kind.
            if (KindKey(e.Name) && e.Value.Length > 0) kindOf[e.World + "|" + e.Name.Substring(KindPrefix.Length)] = e.Value;
        }
        perKindNow.Clear();
        foreach (var e in earned)
        {
            if (!PaysPoints(e.Name)) continue;
            cleared++;
            if (e.Here) here++;
            string id = e.Name.Substring(KeyPrefix.Length);
            string kind;
            // A stored kind wins; only clears in this world with a parseable position fall back to
            // KindAt, and everything else is generic.
            if (kindOf.TryGetValue(e.World + "|" + id, out var known)) kind = known;
            else
            {
                kind = e.Here && TryKeyPos(e.Name, KeyPrefix, out var at) ? KindAt(zs, at) ?? "dungeon-generic" : "dungeon-generic";
            }
            perKindNow[kind] = (perKindNow.TryGetValue(kind, out var c) ? c : 0) + 1;
        }
        int per = PerKind, countedHere = 0;
        foreach (var kv in perKindNow)
        {
            // Each kind adds at most per, while generic clears are never limited: per 2 with 5
            // crypts and 3 generic gives 2 + 3 = 5.
            countedHere += per > 0 && kv.Key != "dungeon-generic" ? Mathf.Min(kv.Value, per) : kv.Value;
        }

        clearedNow = cleared;
        clearedHere = here;
        countedNow  = countedHere;
        // Runestones recounts on the same schedule, using this zone system.
        Runestones.Recount(zs);
    }

    /// <summary>
    /// Lets other code force the stamp and timer check without reading a property.
    /// </summary>
    internal static void TouchCounts() => Recount();

    /// <summary>зачищено ли место, в котором стоим</summary>
    public static bool IsCleared(Vector3 lp)
    {
        // A generator clear is keyed by its zone centre, an interior location clear by its own
        // point, so both forms are tried.
        if (ZoneSystem.instance == null) return false;
        var z = ZoneSystem.GetZonePos(ZoneSystem.GetZone(lp));
        if (WorldKeys.Has(KeyPrefix + Mathf.RoundToInt(z.x) + "_" + Mathf.RoundToInt(z.z))) return true;
        // ключ по самой точке, как у мест с внутренностью
        return WorldKeys.Has(KeyPrefix + Mathf.RoundToInt(lp.x) + "_" + Mathf.RoundToInt(lp.z));
    }

    /// <summary>то же по месту, а не по точке</summary>
    public static bool IsCleared(Location loc)
    {
        if (loc == null || ZoneSystem.instance == null) return false;
        // по самому генератору: ключ совпадает с тем, что пишет Tick
        foreach (var g in loc.GetComponentsInChildren<DungeonGenerator>(true))
        {
            // Searches inactive children as well; the height decides between the clear and place
            // prefixes, just as Tick does.
            if (g != null && WorldKeys.Has(KeyOf(g, g.transform.position.y > Elsewhere))) return true;
        }
        return IsCleared(loc.transform.position);
    }

    /// <summary>
    /// Clears from every world the player has keys for, not limited per kind or by config.
    /// </summary>
    public static int Cleared {
        get { Recount(); return clearedNow; }
    }

    /// <summary>The cleared dungeons counted, each as world and key (self-test output).</summary>
    internal static string AllForTest {
        get {
            var all = new List<string>();
            foreach (var e in WorldKeys.EarnedAll(Player.m_localPlayer))
                if (PaysPoints(e.Name)) all.Add(e.World + ":" + e.Name);
            return string.Join(", ", all);
        }
    }

    /// <summary>зачищенные именно в этом мире</summary>
    public static int ClearedHere {
        // Clears whose keys belong to the current world.
        get { Recount(); return clearedHere; }
    }

    /// <summary>всего подземелий в мире, по счёту хозяина мира</summary>
    public static int Total {
        get {
            if (ZoneSystem.instance == null) return 0;
            // 0 with no zone system, or when the key is missing or its value is not an integer.
            return WorldKeys.Get(TotalKey, out var raw) && int.TryParse(raw, out var n) ? n : 0;
        }
    }

    /// <summary>сколько засчитывается: не больше предела из конфига</summary>
    public static int Counted
    {
        get
        {
            Recount();
            // The per-kind-limited count, cut to MaxDungeonsCounted: 12 counted with a maximum of
            // 10 gives 10.
            return Mathf.Min(countedNow, Mathf.Max(0, Plugin.MaxDungeonsCounted.Value));
        }
    }

    /// <summary>потолок очков за подземелья</summary>
    public static int PointsCap => Mathf.Max(0, Plugin.MaxDungeonsCounted.Value)
        / Mathf.Max(1, Plugin.DungeonsPerPoint.Value) * Mathf.Max(0, Plugin.PointsPerDungeon.Value);

    /// <summary>
    /// Integer division happens before multiplying: Counted 7, DungeonsPerPoint 3, PointsPerDungeon
    /// 2 gives 7/3*2 = 4, then capped by PointsCap (with a maximum of 10, 10/3*2 = 6).
    /// </summary>
    public static int PointsForAll => Mathf.Min(PointsCap, Counted / Mathf.Max(1, Plugin.DungeonsPerPoint.Value)
                                                         * Mathf.Max(0, Plugin.PointsPerDungeon.Value));

    // --- боссы ---

    internal static string[] BossKeys
    {
        get
        {
            // Built from the config on first access, trimmed and lower-cased with blanks dropped,
            // then reused.
            if (bossKeys != null) return bossKeys;
            var list = new List<string>();
            foreach (string raw in Plugin.BossKeys.Value.Split(','))
            {
                string k = raw.Trim().ToLowerInvariant();
                if (k.Length > 0) list.Add(k);
            }
            return bossKeys = list.ToArray();
        }
    }

    static string[] bossKeys;

    // победы над боссами помнятся на персонаже
    internal const string SlainKey = "pt.bosses";
    /// <summary>
    /// Player and raw string the parsed slain set belongs to; Slain reparses when either changes.
    /// </summary>
    static Player slainFor;
    static string slainRaw;
    static readonly HashSet<string> slain = new();

    // проход по записи убийств персонажа после его появления в мире
    static Player killRecordFor;
    /// <summary>
    /// Local player awaiting a kill-record pass, and the time after which the pass may run.
    /// </summary>
    static float killRecordAt;
    /// <summary>
    /// Marker in custom data: the pass has run for this character.
    /// </summary>
    internal const string KillRecordDone = "pt.bosses.killrec";
    /// <summary>
    /// Delay before the pass, and also the window in which a hit still credits a kill in mode 1.
    /// </summary>
    const float KillRecordWait = 30f;

    // ключи победы, что были у персонажа на момент сброса, своими не считаются
    internal const string KeyBaseKey = "pt.bosses.keybase";
    /// <summary>
    /// Cache of the parsed key baseline, reparsed when the player or the stored string changes.
    /// </summary>
    static Player keyBaseFor;
    static string keyBaseRaw;
    static readonly HashSet<string> keyBase = new();

    // счёт убийств боссов на момент сброса
    internal const string KillBaseKey = "pt.bosses.killbase";

    /// <summary>
    /// Name and time of the latest boss hit by the local player; mode 0 requires the kill to match
    /// this hit.
    /// </summary>
    static string lastBossHitName;
    static readonly Dictionary<string, OwnHit> ownHits = new();
    static float lastBossHitAt = -1f;

    /// <summary>
    /// Counts configured bosses whose final-phase key is the player's own or who are already
    /// remembered, so the result never exceeds BossKeys.Length; reading it also records own keys
    /// into the slain list.
    /// </summary>
    public static int BossesSlain
    {
        get
        {
            if (ZoneSystem.instance == null) return 0;
            var p = Player.m_localPlayer;
            int n = 0;
            foreach (var key in BossKeys)
            {
                string win = BossPhases.FinalKey(key);
                bool own = p != null && OwnKey(p, win);
                if (own) Remember(p, key);
                if (own || p != null && Remembered(p, key)) n++;
            }
            return n;
        }
    }

    /// <summary>
    /// Parses the comma list once per player and raw string; an empty value leaves an empty set.
    /// </summary>
    static HashSet<string> Slain(Player p)
    {
        p.m_customData.TryGetValue(SlainKey, out var raw);
        if (p != slainFor || raw != slainRaw)
        {
            slainFor = p;
            slainRaw = raw;
            slain.Clear();
            if (!string.IsNullOrEmpty(raw))
                foreach (var part in raw.Split(','))
                {
                    string k = part.Trim();
                    if (k.Length > 0) slain.Add(k);
                }
        }
        return slain;
    }

    /// <summary>
    /// Looks up the configured boss key itself, not its final-phase key.
    /// </summary>
    static bool Remembered(Player p, string key) => Slain(p).Contains(key);

    public static bool BossSlain(Player p, string key)
    {
        // A null key becomes empty; lower-casing matches the form BossKeys is stored in.
        key = (key ?? "").ToLowerInvariant();
        string win = BossPhases.FinalKey(key);
        bool own = p != null && OwnKey(p, win);
        if (own) Remember(p, key);
        return own || p != null && Remembered(p, key);
    }

    /// <summary>
    /// Accepts a configured key or its final-phase key, grants the final-phase unique key and
    /// remembers the configured one; keys that match neither are ignored.
    /// </summary>
    internal static void RecordBoss(Player p, string key)
    {
        if (p == null) return;
        foreach (var k in BossKeys)
        {
            if (key == k || key == BossPhases.FinalKey(k))
            {
                p.AddUniqueKey(BossPhases.FinalKey(k));
                Remember(p, k);
                return;
            }
        }
    }

    static void Remember(Player p, string key)
    {
        // Adding to the cached set and then rewriting slainRaw keeps the cache valid for the value
        // just stored.
        var set = Slain(p);
        if (set.Contains(key)) return;
        set.Add(key);
        slainRaw = string.Join(",", new List<string>(set).ToArray());
        p.m_customData[SlainKey] = slainRaw;
    }

    /// <summary>
    /// Copies every own final-phase key into the slain list; for the local player it also schedules
    /// the kill-record pass KillRecordWait seconds later.
    /// </summary>
    public static void Reconcile(Player p)
    {
        if (p == null) return;
        foreach (var k in BossKeys)
        {
            if (OwnKey(p, BossPhases.FinalKey(k))) Remember(p, k);
        }
        if (p == Player.m_localPlayer)
        {
            killRecordFor = p;
            killRecordAt = Time.time + KillRecordWait;
        }
    }

    internal static void KillRecordPass(Player p)
    {
        KillRecordPass(p, ProgressAwards.Mode(ProgressAwards.Source.Boss));
    }

    /// <summary>
    /// Runs once per character unless mode is 2; Progress is told only when the count of slain
    /// bosses actually changed.
    /// </summary>
    internal static void KillRecordPass(Player p, int mode)
    {
        if (p.m_customData.ContainsKey(KillRecordDone) && mode != 2) return;
        int seen = BossesSlain;
        RememberOwnKills(p, null);
        p.m_customData[KillRecordDone] = "1";
        if (BossesSlain != seen) Progress.Current?.AfterChange();
    }

    /// <summary>ключ победы наш, если его не было в наборе на момент сброса</summary>
    static bool OwnKey(Player p, string win)
    {
        // A key counts as the player's own only if they hold it and it was not in the baseline
        // stored by KillRecordAfterReset.
        if (p == null || !p.HaveUniqueKey(win)) return false;
        p.m_customData.TryGetValue(KeyBaseKey, out var raw);
        if (p != keyBaseFor || raw != keyBaseRaw)
        {
            keyBaseFor = p;
            keyBaseRaw = raw;
            keyBase.Clear();
            if (!string.IsNullOrEmpty(raw))
                foreach (var k in raw.Split(','))
                    if (k.Length > 0) keyBase.Add(k);
        }
        return !keyBase.Contains(win);
    }

    /// <summary>
    /// Baseline entries are split on U+001E and name from count on the last U+001F; a boss without
    /// an entry has a baseline of 0, so any recorded kill beats it.
    /// </summary>
    static float KillBase(Player p, string name)
    {
        if (p?.m_customData != null && p.m_customData.TryGetValue(KillBaseKey, out var raw) && !string.IsNullOrEmpty(raw))
        {
            foreach (var pair in raw.Split('\u001E'))
            {
                int cut = pair.LastIndexOf('\u001F');
                if (cut > 0 && pair.Substring(0, cut) == name
                    && float.TryParse(pair.Substring(cut + 1), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var v)) return v;
            }
        }
        return 0f;
    }

    /// <summary>
    /// Marks the pass done, then stores the held boss keys and the current kill counts as
    /// baselines, so only wins after this point count; an empty baseline removes its entry.
    /// </summary>
    internal static void KillRecordAfterReset(Player p)
    {
        if (p?.m_customData == null) return;
        p.m_customData[KillRecordDone] = "1";
        var names = new List<string>();
        foreach (var key in BossKeys)
        {
            string win = BossPhases.FinalKey(key);
            if (p.HaveUniqueKey(win) && !names.Contains(win)) names.Add(win);
        }
        if (names.Count > 0) p.m_customData[KeyBaseKey] = string.Join(",", names.ToArray());
        else p.m_customData.Remove(KeyBaseKey);
        var stats = KillStats();
        var pairs = new List<string>();
        if (stats != null) foreach (var set in BossNames().Values)
            foreach (var modern in set)
                if (stats.TryGetValue(modern, out var v) && v > 0f)
                    pairs.Add(modern + "\u001F" + v.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (pairs.Count > 0) p.m_customData[KillBaseKey] = string.Join("\u001E", pairs.ToArray());
        else p.m_customData.Remove(KillBaseKey);
    }

    /// <summary>
    /// Kill counts by enemy name from the first stats block of the current profile; null when any
    /// step is missing or empty.
    /// </summary>
    static Dictionary<string, float> KillStats()
    {
        var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        var all = profile?.m_playerStats;
        return all != null && all.Length > 0 && all[0]?.m_enemyStats != null && all[0].m_enemyStats.Length > 0
            ? all[0].m_enemyStats[0] : null;
    }

    /// <summary>
    /// Remembers each boss not yet remembered that has a name whose kill count exceeds its
    /// baseline; only limits the check to that one name, and the first matching name is enough.
    /// </summary>
    static void RememberOwnKills(Player p, string only)
    {
        var stats = KillStats();
        if (stats == null || stats.Count == 0) return;
        foreach (var map in BossNames())
        {
            if (Remembered(p, map.Key)) continue;
            foreach (var name in map.Value)
            {
                if (only != null && name != only) continue;
                if (stats.TryGetValue(name, out var now) && now > KillBase(p, name))
                {
                    Remember(p, map.Key);
                    Plugin.Log?.LogInfo($"[Боссы] победа над {map.Key} засчитана по записи убийств персонажа");
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Overwrites the entry for this name and also records it as the latest boss hit.
    /// </summary>
    internal static void NoteOwnHit(string name, Vector3 where, float at)
    {
        if (string.IsNullOrEmpty(name)) return;
        ownHits[name] = new OwnHit { At = at, Where = where };
        lastBossHitAt = at;
        lastBossHitName = name;
    }

    /// <summary>
    /// Mode 2 always credits, a server mod blocks every other mode, mode 1 needs a hit by this name
    /// within 30 s and 50 units (hit at t 100 and kill at t 120, 40 units away, credits; at t 131
    /// it does not), and any other mode needs this name to be the latest hit, at most 3 s ago.
    /// </summary>
    internal static bool LiveKillCredits(string name, Vector3 me, float now, int mode, bool serverMod)
    {
        if (mode == 2) return true;
        if (serverMod) return false;
        if (!ownHits.TryGetValue(name ?? "", out var hit)) return false;
        if (mode == 1) return now - hit.At <= KillRecordWait && Utils.DistanceXZ(me, hit.Where) <= 50f;
        return lastBossHitName == name && now - lastBossHitAt <= 3f; // прицел остался на враге
    }

    /// <summary>
    /// Test hooks for the pending kill-record pass and the stored hits.
    /// </summary>
    internal static bool KillRecordPendingForTest => killRecordFor != null;
    internal static void CancelKillRecordForTest() => killRecordFor = null;
    internal static void ForgetOwnHitsForTest() { ownHits.Clear(); lastBossHitAt = -1f; lastBossHitName = null; }

    internal static void LiveKill(string enemyName)
    {
        LiveKill(enemyName, ProgressAwards.Mode(ProgressAwards.Source.Boss), ConfigSync.ServerModPresent);
    }

    /// <summary>
    /// Does nothing without a local player or name; otherwise credits through RememberOwnKills for
    /// this name only and tells Progress when the count changed.
    /// </summary>
    internal static void LiveKill(string enemyName, int mode, bool serverMod)
    {
        var p = Player.m_localPlayer;
        if (p == null || string.IsNullOrEmpty(enemyName)) return;
        if (!LiveKillCredits(enemyName, p.transform.position, Time.time, mode, serverMod)) return;
        int seen = BossesSlain;
        RememberOwnKills(p, enemyName);
        if (BossesSlain != seen) Progress.Current?.AfterChange();
    }

    static ZNetScene bossNamesFor;
    static Dictionary<string, HashSet<string>> bossNames;

    // имена врагов по ключу каждого босса: по m_defeatSetGlobalKey из m_prefabs и m_namedPrefabs,
    // плюс боссы монолитов; имена ранних фаз из набора убираются
    static Dictionary<string, HashSet<string>> BossNames()
    {
        // Reused while the scene instance is the same; a map built without a scene is returned but
        // not cached.
        var scene = ZNetScene.instance;
        if (bossNames != null && bossNamesFor == scene) return bossNames;
        var map = new Dictionary<string, HashSet<string>>();
        // finals maps each final-phase key back to its configured key; earlier holds configured
        // keys that are earlier phases.
        var finals = new Dictionary<string, string>();
        var earlier = new HashSet<string>();
        foreach (var key in BossKeys)
        {
            string fin = BossPhases.FinalKey(key);
            finals[fin] = key;
            if (fin != key) earlier.Add(key);
        }
        var phaseNames = new HashSet<string>();

        void Add(string boss, string name)
        {
            if (string.IsNullOrEmpty(boss) || string.IsNullOrEmpty(name)) return;
            if (!map.TryGetValue(boss, out var set)) map[boss] = set = new HashSet<string>();
            set.Add(name);
        }

        if (scene != null)
        {
            var seen = new HashSet<GameObject>();

            void Scan(GameObject go)
            {
                // The seen set keeps a prefab listed in both collections from being scanned twice.
                if (go == null || !seen.Add(go)) return;
                var c = go.GetComponent<Character>();
                if (c == null || string.IsNullOrEmpty(c.m_defeatSetGlobalKey)) return;
                string defeat = c.m_defeatSetGlobalKey.ToLowerInvariant();
                // Names of earlier-phase enemies are collected and later removed from every set,
                // so killing an early phase credits no boss.
                if (earlier.Contains(defeat) && !string.IsNullOrEmpty(c.m_name)) phaseNames.Add(c.m_name);
                if (finals.TryGetValue(defeat, out var boss)) Add(boss, c.m_name);
            }

            if (scene.m_prefabs != null)
                foreach (var go in scene.m_prefabs) Scan(go);
            if (scene.m_namedPrefabs != null)
                foreach (var go in scene.m_namedPrefabs.Values) Scan(go);
        }
        // Monolith bosses use "defeated_" plus their key, with two roster names and the title as
        // names.
        foreach (var def in MonolithBoss.All)
        {
            string key = "defeated_" + def.Key;
            Add(key, def.Roster.Name);
            Add(key, def.Roster.Ru);
            Add(key, def.Title);
        }
        Add("defeated_mistmother", BossRoster.MistMother.Name);
        Add("defeated_mistmother", BossRoster.MistMother.Ru);
        Add("defeated_mistmother", MistMother.Title);
        // After the phase names are removed, bosses whose key is not configured are dropped.
        foreach (var names in map.Values) names.ExceptWith(phaseNames);
        foreach (var key in new List<string>(map.Keys))
        {
            if (System.Array.IndexOf(BossKeys, key) < 0) map.Remove(key);
        }
        if (scene != null)
        {
            bossNames = map;
            bossNamesFor = scene;
        }
        return map;
    }

    /// <summary>
    /// Moves every non-empty queued key into the player and returns how many; the queue is cleared
    /// even when there is no player.
    /// </summary>
    internal static int HandOverKeyQueue(Player p)
    {
        var queue = Player.m_addUniqueKeyQueue;
        if (queue == null || queue.Count == 0) return 0;
        int n = 0;
        if (p != null)
        {
            foreach (var k in queue)
            {
                if (string.IsNullOrEmpty(k)) continue;
                p.AddUniqueKey(k);
                n++;
            }
        }
        queue.Clear();
        return n;
    }

    public static int BossesTotal => BossKeys.Length;

    internal static string[] BossKeysForTest => BossKeys;

    /// <summary>
    /// Each slain boss pays PointsPerBoss, with negative values treated as 0.
    /// </summary>
    public static int BossPointsForAll => BossesSlain * Mathf.Max(0, Plugin.PointsPerBoss.Value);

    public static int AllBonus => PointsForAll + BossPointsForAll;

    /// <summary>
    /// Limited count divided by per, then multiplied: 7 cleared, cap 10, per 3, each 2 gives 7/3*2
    /// = 4.
    /// </summary>
    static int Paid(int cleared, ConfigEntry<int> cap, ConfigEntry<int> per, ConfigEntry<int> each)
        => Mathf.Min(cleared, Mathf.Max(0, cap.Value)) / Mathf.Max(1, per.Value) * Mathf.Max(0, each.Value);

    /// <summary>
    /// Clears still needed for the next step: 7 with step 3 gives 3 - 1 = 2, and an exact multiple
    /// such as 6 gives a full 3.
    /// </summary>
    static int Left(int cleared, ConfigEntry<int> per)
    {
        int step = Mathf.Max(1, per.Value);
        return step - cleared % step;
    }

    /// <summary>
    /// Silent on the baseline call (was &lt; 0) or without an increase; gained points show the
    /// gain, otherwise with more than one clear per point it shows how many are left.
    /// </summary>
    static void Tell(Player p, int was, int now, int paid, ConfigEntry<int> per, RewardKind kind, string gained, string closer)
    {
        if (was < 0 || now <= was) return;
        if (paid > 0)
        {
            RewardNotification.Show(p, gained, kind, paid, false);
            return;
        }
        if (per.Value > 1) RewardNotification.Show(p, closer, kind, Left(now, per), false);
    }

    static void Announce(Player p)
    {
        int bosses = BossesSlain;
        int counted = Counted;
        // Boss points are the increase times PointsPerBoss, and dungeon points are the paid total
        // now minus the paid total at the last count.
        if (seenBosses >= 0 && bosses > seenBosses && Plugin.PointsPerBoss.Value > 0)
            RewardNotification.Show(p, L.Id("ui.dungeons.boss-slain-pts-for-everyone", "Boss slain: +{0} pts"),
                RewardKind.Boss, Plugin.PointsPerBoss.Value * (bosses - seenBosses), false);
        if (Plugin.PointsPerDungeon.Value > 0)
            Tell(p, seenDungeons, counted,
                Paid(counted, Plugin.MaxDungeonsCounted, Plugin.DungeonsPerPoint, Plugin.PointsPerDungeon)
                - Paid(Mathf.Max(0, seenDungeons), Plugin.MaxDungeonsCounted, Plugin.DungeonsPerPoint, Plugin.PointsPerDungeon),
                Plugin.DungeonsPerPoint, RewardKind.Dungeon,
                L.Id("ui.dungeons.dungeon-cleared", "Dungeon cleared: +{0} pts"),
                L.Id("ui.dungeons.dungeon-cleared-closer", "Dungeon cleared: {0} more to a point"));
        seenBosses = bosses;
        seenDungeons = counted;
    }

    /// <summary>метки мест, что лежат у подземелий, переписываются в ключи зачищенных подземелий</summary>
    public static string Repair()
    {
        var zs = ZoneSystem.instance;
        // Only the server rewrites world keys here; other callers just get a message.
        if (zs == null || ZNet.instance == null || !ZNet.instance.IsServer()) return "это делает хозяин мира";
        var marks = new List<Vector3>();
        var markKeys = new List<string>();
        foreach (var line in new List<string>(WorldKeys.Lines()))
        {
            // Place keys only, with the place total excluded even though it shares the prefix.
            if (!line.StartsWith(PoiPrefix) || line.StartsWith(PoiTotalKey)) continue;
            var xz = line.Substring(PoiPrefix.Length).Split('_');
            if (xz.Length == 2 && float.TryParse(xz[0], out var x) && float.TryParse(xz[1], out var z))
            {
                marks.Add(new Vector3(x, 0f, z));
                markKeys.Add(line);
            }
        }
        if (marks.Count == 0) return "меток мест в мире нет";
        var dungeons = new List<Vector3>();
        foreach (var inst in new List<ZoneSystem.LocationInstance>(zs.m_locationInstances.Values))
        {
            var loc = inst.m_location;
            if (loc != null && IsDungeonLocation(loc.m_prefabName)) dungeons.Add(inst.m_position);
        }
        int moved = 0;
        for (int i = 0; i < marks.Count; i++)
        {
            bool near = false;
            foreach (var d in dungeons)
            {
                // 1600 is 40 squared, so a place within 40 horizontal units of a dungeon location
                // becomes a clear.
                if (Flat(d, marks[i]) <= 1600f) { near = true; break; }
            }
            if (!near) continue;
            WorldKeys.Remove(markKeys[i]);
            // The place key is replaced by a clear key at the same rounded coordinates.
            WorldKeys.Set(KeyPrefix + Mathf.RoundToInt(marks[i].x) + "_" + Mathf.RoundToInt(marks[i].z));
            moved++;
        }
        Recount();
        return string.Format("мест было {0}, из них подземельями оказались {1}; зачищенных подземелий теперь {2}",
            marks.Count, moved, clearedNow);
    }

    /// <summary>
    /// Locations with these prefixes are never counted as dungeons.
    /// </summary>
    static bool IsRuneLairLocation(string prefab)
        => prefab.StartsWith("PT_RuneLair", System.StringComparison.Ordinal)
        || prefab.StartsWith("PT_Lair", System.StringComparison.Ordinal);

    /// <summary>
    /// Configured dungeon prefabs, parsed on first use and then reused.
    /// </summary>
    static HashSet<string> configured;

    internal static bool IsDungeonLocation(string prefab)
    {
        if (string.IsNullOrEmpty(prefab)) return false;
        if (IsRuneLairLocation(prefab)) return false;
        if (configured == null)
        {
            configured = new HashSet<string>();
            foreach (var raw in Plugin.DungeonLocations.Value.Split(','))
            {
                string k = raw.Trim();
                if (k.Length > 0) configured.Add(k);
            }
        }
        return Known.Contains(prefab) || configured.Contains(prefab) || entered.Contains(prefab);
    }

    /// <summary>
    /// Records the prefab of the interior location that contains the component.
    /// </summary>
    static void Entered(Component inside)
    {
        var loc = inside != null ? inside.GetComponentInParent<Location>() : null;
        if (loc != null && loc.m_hasInterior) entered.Add(Utils.GetPrefabName(loc.gameObject));
    }

    public static void Tick()
    {
        var zs = ZoneSystem.instance;
        if (zs == null || ZNet.instance == null) return;
        // Every 30 s the server recounts the world's dungeon locations when the instance count
        // changed or no total is stored yet.
        if (ZNet.instance.IsServer() && Time.time >= nextTotal)
        {
            nextTotal = Time.time + 30f;
            int locations = zs.m_locationInstances.Count;
            if (locations != countedFrom || Total <= 0)
            {
                countedFrom = locations;
                int n = 0;
                foreach (var inst in new List<ZoneSystem.LocationInstance>(zs.m_locationInstances.Values))
                {
                    var loc = inst.m_location;
                    if (loc != null && IsDungeonLocation(loc.m_prefabName)) n++;
                }
                // Written only when some were found and the stored total differs.
                if (n > 0 && Total != n) WorldKeys.Set(TotalKey + " " + n);
            }
        }
        Runestones.Tick();
        var p = Player.m_localPlayer;
        // The rest runs every CheckEvery seconds and only with a local player.
        if (p == null || Time.time < nextCheck) return;
        nextCheck = Time.time + CheckEvery;
        FillKinds(zs);
        Announce(p);
        Runestones.Announce(p);
        var gen = GeneratorAround(p.transform.position, out var bounds, out var interior);
        Location place = null;
        string key;
        if (gen != null)
        {
            if (interior) Entered(gen);
            // Generators below Elsewhere do not count as dungeons here, so the watch resets.
            if (!interior)
            {
                settledKey = null;
                return;
            }
            key = KeyOf(gen, interior);
        }
        else
        {
            // Without a generator, interior locations found by radius are used, keyed by the
            // location's own rounded position.
            var inside = InteriorAround(p.transform.position, out bounds);
            if (inside == null)
            {
                settledKey = null;
                return;
            }
            interior = true;
            Entered(inside);
            place = inside;
            var at = inside.transform.position;
            key = KeyPrefix + Mathf.RoundToInt(at.x) + "_" + Mathf.RoundToInt(at.z);
        }
        // An existing key means the place is already cleared, so nothing is watched.
        if (WorldKeys.Has(key))
        {
            settledKey = null;
            return;
        }
        // Teleporting or an unloaded zone resets the watch, so a place whose creatures are not
        // loaded yet is not read as empty.
        if (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(p.transform.position)))
        {
            settledKey = null;
            return;
        }
        // The first sighting only starts the clock; with 3 s checks, a key seen at t 100 is
        // skipped at 103 and tested at 106.
        if (settledKey != key)
        {
            settledKey = key;
            settledAt = Time.time;
            return;
        }
        if (Time.time - settledAt < SettleTime) return;
        if (!IsCleared(bounds)) return;
        // The clear key is written before the kind is looked up, first from the location's icon
        // and otherwise from the key's position.
        WorldKeys.Set(key);
        if (place == null && gen != null) place = gen.GetComponentInParent<Location>();
        string prefab = place != null ? Utils.GetPrefabName(place.gameObject) : null;
        string kind = prefab != null ? MapSight.DungeonIconId(prefab) : null;
        if (kind == null && TryKeyPos(key, KeyPrefix, out var pos)) kind = KindAt(zs, pos);
        // Generic kinds are not stored, since Recount falls back to generic anyway.
        if (kind != null && kind != "dungeon-generic")
            WorldKeys.Set(KindPrefix + key.Substring(KeyPrefix.Length) + " " + kind);
        Plugin.Log?.LogInfo(string.Format("{0} cleared: {1} at {2}, key {3}",
            interior ? "Dungeon" : "Place", gen != null ? gen.name : "interior", p.transform.position, key));
    }

    // виды для зачищенных подземелий, у которых вид ещё не записан
    static void FillKinds(ZoneSystem zs)
    {
        // Same stamp-or-timer gate as Recount, with a 30 s interval.
        int stamp = WorldKeys.Version * 397 ^ WorldKeys.CopyStamp;
        if (stamp == kindsFor && Time.time < nextKinds) return;
        kindsFor = stamp;
        nextKinds = Time.time + 30f;
        var known = new HashSet<string>();
        foreach (var line in WorldKeys.Lines())
        {
            if (!line.StartsWith(KindPrefix)) continue;
            int cut = line.IndexOf(' ');
            // Ids that already have a kind key, taken from between the prefix and the first space.
            if (cut > 0) known.Add(line.Substring(KindPrefix.Length, cut - KindPrefix.Length));
        }
        foreach (var line in new List<string>(WorldKeys.Lines()))
        {
            // Only clear keys are filled, and only when they lack a kind and their position
            // parses.
            if (!PaysPoints(line.Split(' ')[0])) continue;
            string id = line.Substring(KeyPrefix.Length).Split(' ')[0];
            if (known.Contains(id) || !TryKeyPos(line, KeyPrefix, out var at)) continue;
            string kind = KindAt(zs, at);
            if (kind != null && kind != "dungeon-generic") WorldKeys.ApplyPersonalAward(KindPrefix + id, kind);
        }
    }

    public static bool Inside(Vector3 pos)
    {
        // True only for a generator above Elsewhere whose box contains pos.
        return GeneratorAround(pos, out _, out var interior) != null && interior;
    }

    /// <summary>
    /// Box centred on the generator's zone centre at the generator's height, sized by m_zoneSize;
    /// the first registered generator containing pos is returned.
    /// </summary>
    static DungeonGenerator GeneratorAround(Vector3 pos, out Bounds bounds, out bool interior)
    {
        bounds = default;
        interior = false;
        foreach (var g in Registry.Live(Registry.Dungeons, genBuf))
        {
            var center = ZoneSystem.GetZonePos(ZoneSystem.GetZone(g.transform.position));
            center.y = g.transform.position.y;
            var box = new Bounds(center, g.m_zoneSize);
            if (!box.Contains(pos)) continue;
            bounds = box;
            interior = g.transform.position.y > Elsewhere;
            return g;
        }
        return null;
    }

    /// <summary>
    /// Finds an interior generator in the same zone as the entrance and returns its bounds and
    /// clear key.
    /// </summary>
    internal static DungeonGenerator InteriorOf(Vector3 entrance, out Bounds bounds, out string key)
    {
        bounds = default;
        key = null;
        var zone = ZoneSystem.GetZone(entrance);
        foreach (var g in Registry.Live(Registry.Dungeons, genBuf))
        {
            if (g == null || g.transform.position.y <= Elsewhere || ZoneSystem.GetZone(g.transform.position) != zone) continue;
            var center = ZoneSystem.GetZonePos(zone);
            center.y = g.transform.position.y;
            bounds = new Bounds(center, g.m_zoneSize);
            key = KeyOf(g, true);
            return g;
        }
        return null;
    }

    /// <summary>
    /// Only positions above Elsewhere qualify; the location is raised 5000 units and compared
    /// horizontally with its interior radius, and the bounds are 400 units tall at the player's
    /// height.
    /// </summary>
    static Location InteriorAround(Vector3 pos, out Bounds bounds)
    {
        bounds = default;
        if (pos.y <= Elsewhere) return null;
        foreach (var loc in Location.s_allLocations)
        {
            if (loc == null || !loc.m_hasInterior) continue;
            var c = loc.transform.position + new Vector3(0f, 5000f, 0f);
            if (Flat(c, pos) > loc.m_interiorRadius * loc.m_interiorRadius) continue;
            bounds = new Bounds(new Vector3(c.x, pos.y, c.z),
                new Vector3(loc.m_interiorRadius * 2f, 400f, loc.m_interiorRadius * 2f));
            return loc;
        }
        return null;
    }

    /// <summary>
    /// Interiors get the clear prefix and other places the place prefix, both followed by rounded x
    /// and z.
    /// </summary>
    static string KeyOf(DungeonGenerator g, bool interior)
    {
        var at = g.transform.position;
        return string.Format("{0}{1}_{2}", interior ? KeyPrefix : PoiPrefix, Mathf.RoundToInt(at.x), Mathf.RoundToInt(at.z));
    }

    /// <summary>
    /// A creature has a Character, is not a Player and is not a summoned prefab; results are cached
    /// per hash, but a prefab that cannot be found is not cached.
    /// </summary>
    static bool CreaturePrefab(int hash)
    {
        if (creaturePrefab.TryGetValue(hash, out var known)) return known;
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
        if (prefab == null) return false;
        var c = prefab.GetComponent<Character>();
        bool creature = c != null && prefab.GetComponent<Player>() == null && !CreatureTags.SummonedPrefab(c);
        creaturePrefab[hash] = creature;
        return creature;
    }

    /// <summary>
    /// Tamed characters and minions belong to players and never block a clear.
    /// </summary>
    internal static bool PlayersOwn(Character c) => c.IsTamed() || CreatureTags.Minion(c);
    /// <summary>
    /// The record form checks the tamed flag and two stored longs, any of which marks a player's
    /// creature.
    /// </summary>
    internal static bool PlayersOwn(ZDO z)
        => z.GetBool(ZDOVars.s_tamed, false) || z.GetLong("pt_minion_keeper", 0) != 0L || z.GetLong("pt_tamer", 0) != 0L;

    internal static bool TestCleared(Bounds b) => IsCleared(b);
    internal static bool TestCounted(ZDOID id) => seenAlive.Contains(id);
    internal static void TestForgetWalked() => walked.Clear();
    /// <summary>
    /// Horizontal distance only, and dead players are skipped.
    /// </summary>
    static bool PlayerWithin(Vector3 at, float r)
    {
        foreach (var p in Player.GetAllPlayers())
        {
            if (p == null || p.IsDead()) continue;
            var d = p.transform.position - at; d.y = 0;
            if (d.sqrMagnitude <= r * r) return true;
        }
        return false;
    }

    /// <summary>
    /// Ids of creatures counted as living in the latest IsCleared call, so world records and
    /// spawner links do not count them twice.
    /// </summary>
    static readonly HashSet<ZDOID> seenAlive = ZdoSession.Forget(new HashSet<ZDOID>());
    static readonly List<ZDO> zdoBuf = new();
    static readonly Dictionary<int, bool> creaturePrefab = new();
    /// <summary>
    /// Diagnostics from the last IsCleared: the reason for a refusal and the counts used.
    /// </summary>
    internal static string LastWhy = "";
    /// <summary>
    /// Radius within which a player passing an idle spawner marks it as walked.
    /// </summary>
    internal static float WalkReach = 30f;
    /// <summary>
    /// Spawners a player has passed near; the set persists across calls, so a walked spawner stays
    /// discounted.
    /// </summary>
    static readonly HashSet<ZDOID> walked = ZdoSession.Forget(new HashSet<ZDOID>());
    internal static int LastLiving, LastUnsprung, LastSpawners;
    static bool IsCleared(Bounds b)
    {
        LastWhy = "";
        // пока в месте есть область спавна, оно не зачищено
        foreach (var a in Registry.Live(Registry.SpawnAreas, areaBuf))
            if (a != null && b.Contains(a.transform.position)) { LastWhy = "spawn area " + a.name; return false; }
        // First counts loaded, hostile, living characters inside the bounds.
        int living = 0;
        seenAlive.Clear();
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c.IsPlayer() || PlayersOwn(c) || c.IsDead()) continue;
            if (!b.Contains(c.transform.position)) continue;
            living++;
            var zn = c.GetComponent<ZNetView>();
            if (zn != null && zn.GetZDO() != null) seenAlive.Add(zn.GetZDO().m_uid);
        }

        // живые существа по записям мира, у которых здесь нет Character
        var zdo = ZDOMan.instance;
        if (zdo == null) return false;
        zdoBuf.Clear();
        // Gathers world records in and around the zone at the centre of the bounds.
        zdo.FindSectorObjects(ZoneSystem.GetZone(b.center), new SimulationDistance(1, 0), zdoBuf, null);
        int total = 0; // записи мира в пределах места
        foreach (var z in zdoBuf)
        {
            if (z == null || !b.Contains(z.GetPosition())) continue;
            total++;
            // Skips creatures already counted, and records that are not creatures.
            if (seenAlive.Contains(z.m_uid) || !CreaturePrefab(z.GetPrefab())) continue;
            if (PlayersOwn(z)) continue;
            if (z.GetFloat(ZDOVars.s_health, 1f) <= 0f) continue;
            var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z.m_uid) : null;
            var c = go != null ? go.GetComponent<Character>() : null;
            if (c != null && (c.IsDead() || PlayersOwn(c))) continue;
            living++; seenAlive.Add(z.m_uid);
        }
        zdoBuf.Clear();
        // No records inside the bounds means nothing is loaded there yet, so the place is not
        // treated as cleared.
        if (total == 0) { LastWhy = "no world records"; return false; }
        int spawners = 0, unsprung = 0;
        foreach (var s in Registry.Live(Registry.Spawners, spawnerBuf))
        {
            if (!b.Contains(s.transform.position)) continue;
            spawners++;
            var sv = s.GetComponent<ZNetView>();
            var sz = sv != null ? sv.GetZDO() : null;
            // A spawner with no spawned link counts as unsprung until a player has come within
            // WalkReach of it.
            if (sz == null || sz.GetConnectionType() != ZDOExtraData.ConnectionType.Spawned)
            {
                // спавнер, ещё не поднявший существо, считается, пока рядом не прошёл игрок
                var owner = sz != null ? sz.m_uid : ZDOID.None;
                if (!owner.IsNone() && !walked.Contains(owner) && PlayerWithin(s.transform.position, WalkReach)) walked.Add(owner);
                if (!owner.IsNone() && walked.Contains(owner)) continue;
                unsprung++;
                continue;
            }
            // поднятое спавнером существо, ещё не учтённое выше
            var spawnedId = sz.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
            var spawned = !spawnedId.IsNone() && !seenAlive.Contains(spawnedId) && ZDOMan.instance != null
                ? ZDOMan.instance.GetZDO(spawnedId) : null;
            if (spawned == null || PlayersOwn(spawned)) continue;
            var sgo = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(spawnedId) : null;
            var sc = sgo != null ? sgo.GetComponent<Character>() : null;
            // A spawned creature counts as living when it has no loaded instance, or when it is
            // alive and not owned by a player.
            if (sc == null || !sc.IsDead() && !PlayersOwn(sc)) living++;
        }
        // Nothing left means cleared; otherwise at least three expected foes are needed, and what
        // remains must fit in the allowed share: 10 spawners, 2 living and 1 unsprung with share
        // 0.75 gives need floor(2.5) = 2, so 3 fails.
        int all = unsprung + living;
        LastLiving = living; LastUnsprung = unsprung; LastSpawners = spawners;
        if (all == 0) return true;
        int expected = Mathf.Max(spawners, all);
        if (expected < 3) return false;
        int need = Mathf.FloorToInt(expected * (1f - Mathf.Clamp01(Tunables.Of("dungeon.clear.share"))));
        return all <= need;
    }

    [HarmonyPatch(typeof(Player), "FixedUpdate")]
    static class KillRecordOnSpawn
    {
        /// <summary>
        /// Runs once for the scheduled local player, as soon as the host config is known or
        /// KillRecordWait has passed; errors go to Guard.Report.
        /// </summary>
        static void Postfix(Player __instance)
        {
            if (killRecordFor == null || __instance != killRecordFor || __instance != Player.m_localPlayer) return;
            if (!ConfigSync.HostConfigKnown && Time.time < killRecordAt) return;
            killRecordFor = null;
            try
            {
                KillRecordPass(__instance);
            }
            catch (System.Exception e)
            {
                Guard.Report("боссы: запись убийств", e);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    static class OwnBossHit
    {
        /// <summary>
        /// Only boss hits by the local player, or by a minion whose keeper is the local player, are
        /// recorded.
        /// </summary>
        static void Prefix(Character __instance, HitData hit)
        {
            if (__instance == null || !__instance.IsBoss() || hit == null || Player.m_localPlayer == null) return;
            var attacker = hit.GetAttacker();
            var p = attacker as Player;
            if (p == null && attacker != null) p = attacker.GetComponent<MinionLife>()?.Keeper;
            if (p != Player.m_localPlayer) return;
            NoteOwnHit(__instance.m_name, __instance.transform.position, Time.time);
        }
    }

    [HarmonyPatch(typeof(Game), "RPC_RegisterKill")]
    static class OwnKillRegistered
    {
        /// <summary>
        /// Every registered kill is passed on; LiveKill decides whether it credits a boss.
        /// </summary>
        static void Postfix(string enemyName) => LiveKill(enemyName);
    }

    [HarmonyPatch(typeof(Game), "Shutdown")]
    static class Game_Shutdown_BossKeyQueue
    {
        /// <summary>
        /// Queued unique keys are handed to the player before the game shuts down.
        /// </summary>
        static void Prefix() => HandOverKeyQueue(Player.m_localPlayer);
    }

    [HarmonyPatch(typeof(Game), "Start")]
    static class Game_Start_BossKeyQueue
    {
        /// <summary>
        /// The queue is emptied at game start, so keys left from an earlier session do not reach
        /// the next player.
        /// </summary>
        static void Prefix() => Player.m_addUniqueKeyQueue?.Clear();
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    static class Player_OnSpawned_Bosses
    {
        /// <summary>
        /// Only the local player's spawn reconciles keys and schedules the kill-record pass.
        /// </summary>
        static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) Reconcile(__instance);
        }
    }
}
