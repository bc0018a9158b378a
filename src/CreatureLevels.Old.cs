using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// A creature's level, from the level stored on it, its biome, or an arena that covers it.
/// A blighted creature outside the Halls answers as whatever boss waits next.
/// </summary>
public static class CreatureLevels
{
    public static int WorldShift => 0;

    private static readonly int LevelKey = "pt_level".GetStableHashCode();
    private static readonly int NativeKey = "pt_level_native".GetStableHashCode();
    private static readonly int BossKey = "pt_level_boss".GetStableHashCode();
    private static readonly Dictionary<string, (float hp, float dmg)> bases = new();

    /// <summary>
    /// Stores a creature's level and its native level, and whether it is a boss.
    /// </summary>
    public static void Set(Character? c, int level, int native, bool boss = false)
    {
        ZNetView? nv = c?.m_nview;
        if (nv == null || !nv.IsValid())
            return;
        // Both values are floored at 1, because a stored 0 would read as "no level set" in Of,
        // Combat and Factor.
        nv.GetZDO().Set(LevelKey, Mathf.Max(1, level));
        nv.GetZDO().Set(NativeKey, Mathf.Max(1, native));
        // The boss flag is only ever set here, never cleared, so a later call with boss false
        // leaves it as it was.
        if (boss)
            nv.GetZDO().Set(BossKey, true);
    }

    /// <summary>
    /// What a specific creature stands at: the next boss's level when blighted outside the Halls,
    /// else its stored level, else the level of the biome it stands in.
    /// </summary>
    public static int Of(Character? c)
    {
        // Blight outside the Halls overrides even a stored level.
        if (BlightMist.IsBlighted(c) && !Encounters.Halls.HallsRun.IsMob(c))
            return NextBossLevel();

        // what was set when he was shaped is true, whatever the ladder knows of home now
        ZNetView? nv = c?.m_nview;
        if (nv != null && nv.IsValid())
        {
            int set = nv.GetZDO().GetInt(LevelKey, 0);
            if (set > 0)
                return set;
        }
        // The null-forgiving operator is sound here because c was checked for null just before it.
        return c == null ? 0 : BiomeLevels.Of(Heightmap.FindBiome(c!.transform.position));
    }

    /// <summary>
    /// What a creature stands at for its strength: the next boss's level when blighted outside
    /// the Halls, else its stored level, else the level of the land of its defence stage.
    /// </summary>
    public static int StrengthLevel(Character? c)
    {
        if (c == null) return 0;
        // every blighted mob outside the Halls stands at the next boss's level
        if (BlightMist.IsBlighted(c) && !Encounters.Halls.HallsRun.IsMob(c))
            return NextBossLevel();

        // a stored level wins
        ZNetView? nv = c.m_nview;
        if (nv != null && nv.IsValid())
        {
            int set = nv.GetZDO().GetInt(LevelKey, 0);
            if (set > 0) return set;
        }

        // Without a stored level, the defence stage picks the land, not the creature's current
        // position.
        return BiomeLevels.Of(LandOf(EnemyDifficulty.DefenceStage(c)));
    }

    /// <summary>The land a ladder stage gives on.</summary>
    public static Heightmap.Biome LandOf(EnemyDifficulty.Stage s) => s switch
    {
        EnemyDifficulty.Stage.Meadows => Heightmap.Biome.Meadows,
        EnemyDifficulty.Stage.BlackForest => Heightmap.Biome.BlackForest,
        EnemyDifficulty.Stage.Swamp => Heightmap.Biome.Swamp,
        EnemyDifficulty.Stage.Mountain => Heightmap.Biome.Mountain,
        EnemyDifficulty.Stage.Plains => Heightmap.Biome.Plains,
        EnemyDifficulty.Stage.Mistlands => Heightmap.Biome.Mistlands,
        EnemyDifficulty.Stage.Ashlands => Heightmap.Biome.AshLands,
        EnemyDifficulty.Stage.DeepNorth => Heightmap.Biome.DeepNorth,
        _ => 0
    };

    /// <summary>
    /// The level a creature fights at: a player at the area he stands in; a creature at its
    /// stored level, its blight zone's land, or the area it stands in.
    /// </summary>
    public static int Combat(Character? c)
    {
        if (c == null) return 0;
        // Players never carry a stored level; their level always comes from where they stand.
        if (c.IsPlayer()) return AreaLevel(c.transform.position);

        // a blighted mob outside the Halls stands at the next boss's level
        if (BlightMist.IsBlighted(c) && !Encounters.Halls.HallsRun.IsMob(c))
            return NextBossLevel();

        ZNetView? nv = c.m_nview;
        if (nv != null && nv.IsValid())
        {
            ZDO z = nv.GetZDO();
            int level = z.GetInt(LevelKey, 0);
            if (level > 0) return level;

            // a mob spawned by a blight zone takes the level of that zone's land
            if (z.GetBool(BlightMist.MobKey, false))
            {
                var zone = BlightMist.Find(z.GetString(BlightMist.ZoneKey, ""));
                int landed = zone == null ? 0 : BiomeLevels.Of(zone.Top);
                // A zone that cannot be found, or a land with no level, falls through to the level
                // of the area.
                if (landed > 0) return landed;
            }
        }
        // Areas marked PlacesOnly are skipped for creatures.
        return AreaLevel(c.transform.position, creature: true);
    }

    /// <summary>Extra multipliers applied on top of the level scaling.</summary>
    public static event System.Func<Character, bool, float>? Extra;

    /// <summary>
    /// The multiplier for a creature's health or damage from its native level to its stored
    /// level, times every <see cref="Extra"/> multiplier.  1 if the creature has no valid view.
    /// </summary>
    public static float Factor(Character? c, bool hp)
    {
        ZNetView? nv = c?.m_nview;
        if (nv == null || !nv.IsValid()) return 1f;

        float extra = 1f;
        if (Extra != null)
            foreach (System.Func<Character, bool, float> f in Extra.GetInvocationList())
                extra *= Mathf.Max(0.01f, f(c!, hp));

        ZDO z = nv.GetZDO();
        int level = z.GetInt(LevelKey, 0);
        int native = z.GetInt(NativeKey, 0);
        // Where no level has been stored, or the level equals the native one, only the Extra
        // multipliers apply.
        if (level <= 0 || native <= 0 || level == native) return extra;

        bool boss = z.GetBool(BossKey, false);

        // a non-boss whose level lies in another biome than its native one is measured
        // against the reference stats of its level directly
        if (!boss && BiomeLevels.BiomeAt(level) != BiomeLevels.BiomeAt(native))
        {
            float across = Across(c!, z, level, hp);
            // Across returns 0 when the base stat is unknown, and then the code falls back to the
            // ratio scaling.
            if (across > 0f) return across * extra;
        }
        return Scale(native, level, hp, boss) * extra;
    }

    /// <summary>
    /// The multiplier that brings a mob's own scaled stat to the reference stat of the level,
    /// or 0 where the mob's base cannot be found.
    /// </summary>
    private static float Across(Character c, ZDO z, int level, bool hp)
    {
        float baseStat = OwnBase(c, hp);
        if (baseStat <= 0f) return 0f;
        baseStat *= EnemyDifficulty.StagePart(c, hp);
        if (z.GetBool(BlightMist.MobKey, false))
            baseStat *= z.GetFloat(hp ? BlightMist.HpRatioKey : BlightMist.DmgRatioKey, 1f);

        float want = Ref(level, hp);
        // The result is clamped to the range 0.01 to 400, which is wider than the 200 that Scale
        // allows.
        return baseStat > 0f && want > 0f ? Mathf.Clamp(want / baseStat, 0.01f, 400f) : 0f;
    }

    /// <summary>
    /// The prefab's own health or base damage, read once per prefab: the prefab's, and not
    /// the ZDO's.
    /// </summary>
    internal static float OwnBase(Character? c, bool hp)
    {
        string name = c == null ? null! : Utils.GetPrefabName(c.gameObject);
        if (string.IsNullOrEmpty(name)) return 0f;
        // A prefab without a Character component is not cached, so the lookup runs again on the
        // next call.
        if (!bases.TryGetValue(name, out var b))
        {
            GameObject? prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(name);
            Character? bc = prefab == null ? null : prefab.GetComponent<Character>();
            if (bc == null) return 0f;
            // The value is cached under the prefab name and never cleared, so later changes to the
            // prefab's stats are not seen. Invalidate does not touch this cache.
            bases[name] = b = (bc.m_health, BlightMist.BaseDamage(prefab!));
        }
        return hp ? b.hp : b.dmg;
    }

    /// <summary>The ratio of the reference stats between two levels, clamped; 1 if either is unknown.</summary>
    public static float Scale(int from, int to, bool hp, bool boss = false)
    {
        float a = Ref(from, hp, boss), b = Ref(to, hp, boss);
        // A missing table gives a reference of 0, and that yields a neutral factor of 1 rather
        // than a division by zero.
        return a > 0f && b > 0f ? Mathf.Clamp(b / a, 0.01f, 200f) : 1f;
    }

    /// <summary>
    /// The biome of the first boss after the last one defeated; Deep North once all are beaten.
    /// </summary>
    public static Heightmap.Biome NextBossBiome()
    {
        ZoneSystem? zs = ZoneSystem.instance;
        int defeated = -1;
        if (zs != null)
            for (int i = 0; i < Bosses.Length; i++)
                if (zs.GetGlobalKey(Bosses[i].Key)) defeated = i;
        // The next boss is the one after the highest boss whose key is set, even if earlier keys
        // are unset. With no key set, defeated stays at -1 and the result is the first boss's
        // biome.
        return defeated + 1 < Bosses.Length ? Bosses[defeated + 1].Biome : Heightmap.Biome.DeepNorth;
    }

    /// <summary>The level of the next boss's biome, at least 1.</summary>
    public static int NextBossLevel()
    {
        return Mathf.Max(1, BiomeLevels.Of(NextBossBiome()));
    }

    /// <summary>The bosses in beating order, with their defeat keys and home biomes.</summary>
    public static readonly (string Prefab, string Key, Heightmap.Biome Biome)[] Bosses =
    {
        ("Eikthyr", "defeated_eikthyr", Heightmap.Biome.Meadows),
        ("gd_king", "defeated_gdking", Heightmap.Biome.BlackForest),
        ("Bonemass", "defeated_bonemass", Heightmap.Biome.Swamp),
        ("Dragon", "defeated_dragon", Heightmap.Biome.Mountain),
        ("GoblinKing", "defeated_goblinking", Heightmap.Biome.Plains),
        ("SeekerQueen", "defeated_queen", Heightmap.Biome.Mistlands),
        ("Fader", "defeated_fader", Heightmap.Biome.AshLands)
    };

    // ---- arenas ------------------------------------------------------------

    private sealed class Area
    {
        public Vector3 At;
        public float Radius;
        public System.Func<int> Level = null!;
        public bool PlacesOnly;
        public bool Interior;
    }

    private static readonly List<Area> areas = new();

    /// <summary>Drops an area registered by one of the Add methods.</summary>
    public static void RemoveArea(object? key)
    {
        // The key is the object that an Add method returned; anything else is ignored.
        if (key is Area a) areas.Remove(a);
    }
    public static int InteriorCount
    {
        get { int n = 0; foreach (Area a in areas) if (a.Interior) n++; return n; }
    }

    /// <summary>An arena answers within its radius, where it is specified.</summary>
    public static object AddArea(Vector3 at, float radius, System.Func<int> level)
    {
        var a = new Area { At = at, Radius = radius, Level = level };
        areas.Add(a);
        return a;
    }

    /// <summary>An area that answers for placed things only, not for creatures.</summary>
    public static object AddPlaceArea(Vector3 at, float radius, System.Func<int> level)
    {
        var a = new Area { At = at, Radius = radius, Level = level, PlacesOnly = true };
        areas.Add(a);
        return a;
    }

    /// <summary>
    /// An interior area answers within its radius for points at or above 3000 height and within
    /// <see cref="InteriorBand"/> of its own height.
    /// </summary>
    public static object AddInteriorArea(Vector3 at, float radius, System.Func<int> level)
    {
        var a = new Area { At = at, Radius = radius, Level = level, Interior = true };
        areas.Add(a);
        return a;
    }

    /// <summary>True if an interior area holds the point and gives it a positive level.</summary>
    public static bool InteriorAt(Vector3 pos, out int level)
    {
        level = 0;
        // Interior areas apply only at 3000 height or above.
        if (pos.y < 3000f) return false;
        foreach (Area a in areas)
            if (a.Interior && Holds(a, pos))
            {
                level = a.Level();
                // The first interior area that holds the point decides, even when its level is not
                // positive.
                return level > 0;
            }
        return false;
    }

    /// <summary>
    /// The vertical distance within which an interior area holds a point.
    /// </summary>
    private const float InteriorBand = 250f;

    public static int AreaLevel(Vector3 pos)
    {
        return AreaLevel(pos, false);
    }

    /// <summary>
    /// The level at a point: the covering area's, or else the level of the biome there.
    /// </summary>
    public static int AreaLevel(Vector3 pos, bool creature)
    {
        return ArenaAt(pos, out int level, creature) ? level : BiomeLevels.Of(Heightmap.FindBiome(pos));
    }

    /// <summary>The area level at a point, as asked for placed things.</summary>
    public static bool ArenaAt(Vector3 pos, out int level)
    {
        return ArenaAt(pos, out level, false);
    }

    /// <summary>The first area that covers the point gives its level.</summary>
    public static bool ArenaAt(Vector3 pos, out int level, bool creature)
    {
        level = 0;
        foreach (Area a in areas)
        {
            // areas for placed things only don't apply to creatures
            if (creature && a.PlacesOnly) continue;
            if (!Holds(a, pos)) continue;
            level = a.Level();
            // The first area that holds the point ends the search. A level that is not positive
            // gives false here and does not fall through to later areas, so the order in which
            // areas are registered matters.
            return level > 0;
        }
        return false;
    }

    private static bool Holds(Area a, Vector3 pos)
    {
        // Interior areas also need the point within InteriorBand of the area's own height, which
        // keeps interiors stacked at different heights apart.
        if (a.Interior && (pos.y < 3000f || Mathf.Abs(a.At.y - pos.y) > InteriorBand))
            return false;
        Vector3 d = a.At - pos;
        // Height is dropped, so the radius is measured as a horizontal circle.
        d.y = 0f;
        return d.sqrMagnitude <= a.Radius * a.Radius;
    }

    /// <summary>
    /// This clears only the two ladders, which are rebuilt on their next use. The prefab base cache
    /// is kept.
    /// </summary>
    public static void Invalidate() => ladder = bossLadder = null;

    /// <summary>
    /// One hazard hit at a level: the reference damage of the level times
    /// <paramref name="share"/> and the hazard factor, at least 1.
    /// </summary>
    public static float HazardHit(int level, float share)
    {
        // The result is floored at 1, so a zero share or an empty table still deals at least one
        // point.
        return Mathf.Max(1f, Ref(level, false) * share * EnemyDifficulty.HazardFactor());
    }

    private static List<(int level, float hp, float dmg)> ladder, bossLadder;
    private static float builtAt = -999f, bossBuiltAt = -999f;

    /// <summary>
    /// The reference health or damage at a level, read off the boss table or the biome table:
    /// interpolated between rungs and extrapolated past the last.
    /// </summary>
    public static float Ref(int level, bool hp, bool boss = false)
    {
        // The ladders are sorted by level and never fall, so the logs and the ratios below stay
        // finite as long as every rung holds a positive value, which the builders require.
        List<(int level, float hp, float dmg)> l = boss ? BossLadder() : Ladder();
        float V(int i) => hp ? l[i].hp : l[i].dmg;
        if (l.Count == 0) return 0f;
        // Levels at or below the first rung take the first rung's value; there is no extrapolation
        // downward.
        if (level <= l[0].level) return V(0);
        for (int i = 1; i < l.Count; i++)
            if (level <= l[i].level)
            {
                // interpolate in logs
                float t = (level - l[i - 1].level) / (float)Mathf.Max(1, l[i].level - l[i - 1].level);
                return Mathf.Exp(Mathf.Lerp(Mathf.Log(V(i - 1)), Mathf.Log(V(i)), t));
            }
        int last = l.Count - 1;
        // A single rung has no slope to extend, so every level above it takes that rung's value.
        if (last == 0) return V(0);
        // Past the last rung the growth rate of the last two rungs carries on. With 200 hp at
        // level 20 and 400 at level 30, the rate is ln 2 / 10, so level 40 gives 800.
        float rate = Mathf.Log(V(last) / V(last - 1)) / Mathf.Max(1, l[last].level - l[last - 1].level);
        return V(last) * Mathf.Exp(rate * (level - l[last].level));
    }

    /// <summary>The boss table, rebuilt at most every ten seconds.</summary>
    private static List<(int level, float hp, float dmg)> BossLadder()
    {
        if (bossLadder != null && Time.unscaledTime - bossBuiltAt < 10f) return bossLadder;

        var l = new List<(int level, float hp, float dmg)>();
        foreach (var (prefab, _, biome) in Bosses)
        {
            GameObject? boss = ZNetScene.instance?.GetPrefab(prefab);
            var bc = boss != null ? boss.GetComponent<Character>() : null;
            // the boss stands at the level of its home biome
            int level = BiomeLevels.Of(biome);
            if (bc == null || level <= 0) continue;
            EnemyDifficulty.Stage stage = EnemyDifficulty.Classify(prefab);
            float hp = bc.m_health * EnemyDifficulty.StageFactor(stage, true);
            float dmg = BlightMist.BaseDamage(boss!) * EnemyDifficulty.StageFactor(stage, false);
            if (hp > 0f && dmg > 0f) l.Add((level, hp, dmg));
        }
        // Biomes can have equal or out-of-order levels, so the list is sorted before Rising and
        // Ref, which both depend on ascending order.
        l.Sort((x, y) => x.level.CompareTo(y.level));

        // never falling as the level rises
        Rising(l);
        // An empty result is returned but not cached, so the next call tries to build it again.
        // This covers a call made before the scene or the biome levels are ready.
        if (l.Count == 0) return l;
        bossLadder = l;
        bossBuiltAt = Time.unscaledTime;
        return bossLadder;
    }

    /// <summary>None ever falls as the level rises; each rung holds at least the one before.</summary>
    private static void Rising(List<(int level, float hp, float dmg)> list)
    {
        for (int i = 1; i < list.Count; i++)
            list[i] = (list[i].level, Mathf.Max(list[i].hp, list[i - 1].hp),
                       Mathf.Max(list[i].dmg, list[i - 1].dmg));
    }

    private static List<(int level, float hp, float dmg)> Ladder()
    {
        // rebuilt at most every ten seconds
        if (ladder != null && Time.unscaledTime - builtAt < 10f) return ladder;

        var l = new List<(int level, float hp, float dmg)>();
        // each rung is the anchor creature of a biome at that biome's level
        foreach (Heightmap.Biome b in System.Enum.GetValues(typeof(Heightmap.Biome)))
        {
            // Ocean and the zero value are left out, so they give no rung.
            if (b == Heightmap.Biome.Ocean || b == 0) continue;
            int level = BiomeLevels.Of(b);
            string anchor = RunicKin.AnchorFor(b);
            if (level <= 0 || anchor == null) continue;
            float hp = BlightMist.AnchorHealth(anchor);
            float dmg = BlightMist.BaseDamage(ZNetScene.instance?.GetPrefab(anchor))
                * EnemyDifficulty.StagePartOf(anchor, false);
            if (hp > 0f && dmg > 0f) l.Add((level, hp, dmg));
        }
        l.Sort((x, y) => x.level.CompareTo(y.level));

        Rising(l);
        // As with the boss table, an empty ladder is not cached and is rebuilt on the next call.
        if (l.Count == 0) return l;
        ladder = l;
        builtAt = Time.unscaledTime;
        return ladder;
    }
}
