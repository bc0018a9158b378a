/*
 * Lets a raid raise creature levels near it to the level of the biome its spawns come from, but
 * only when that level is higher than the level of the biome it hits. LevelOf finds the raid's
 * level from its spawn prefabs, and RaisedAt compares it with the level at a point, giving 0 when
 * there is no raise. The SetEventCreature postfix uses that level for each spawned raider. The
 * RandEventSystem postfix keeps one place area around the active event at the same level. The area
 * handle, its event and its level are static state that only the Zone patch changes.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
  // Raid levels: a raid is fought at the level of the biome it comes from, and the place around
  // it. A Swamp raid hitting a Meadows base fights at Swamp level, the area around the base is
  // read as Swamp, and the raiders scale with it.
  //
  // Two paths, one number:
  //   - raiders of a live raid take the event's level (SetEventCreature, below);
  //   - anything else in the event's radius takes it as an area level (RandEventSystem).
  //
  // Off by default: it rewrites creature levels.
  public static class RaidLevels {
    public static ConfigEntry<bool> Enabled;

    public static void Bind(ConfigFile config, string section) {
      // The setting defaults to off; On also reads false before Bind has run.
      Enabled = RuntimeSettings.Bind(config, section, "Raid level scaling", false,
        new ConfigDescription(
          "On: inside a raid's zone the place takes the level of the biome the raid comes from " +
          "(a Swamp raid on a Meadows base is fought at Swamp level), and the raiders and their " +
          "drops scale with it. The Merciless and Absolute Evil presets turn it on.\n" +
          "Включено: в зоне рейда место получает уровень биома, из которого пришёл рейд " +
          "(болотный рейд на базу в лугах идёт на уровне болота), и рейдеры с их добычей " +
          "растут по нему. Пресет «Жесточайший» включает."));
    }

    public static bool On => Enabled != null && Enabled.Value;

    /// <summary>
    /// Stages with no matching case map to Biome.None.
    /// </summary>
    static Heightmap.Biome BiomeOf(EnemyDifficulty.Stage s) {
      switch (s) {
        case EnemyDifficulty.Stage.Meadows: return Heightmap.Biome.Meadows;
        case EnemyDifficulty.Stage.BlackForest: return Heightmap.Biome.BlackForest;
        case EnemyDifficulty.Stage.Swamp: return Heightmap.Biome.Swamp;
        case EnemyDifficulty.Stage.Mountain: return Heightmap.Biome.Mountain;
        case EnemyDifficulty.Stage.Plains: return Heightmap.Biome.Plains;
        case EnemyDifficulty.Stage.Mistlands: return Heightmap.Biome.Mistlands;
        case EnemyDifficulty.Stage.Ashlands: return Heightmap.Biome.AshLands;
        case EnemyDifficulty.Stage.DeepNorth: return Heightmap.Biome.DeepNorth;
        default: return Heightmap.Biome.None;
      }
    }

    // The biome level a creature's prefab name stands for.
    public static int SpeciesLevel(string prefab) => BiomeLevels.Of(BiomeOf(EnemyDifficulty.Classify(prefab)));

    // The harshest level any of a raid's spawns comes from.
    public static int LevelOf(RandomEvent ev) {
      // A missing event or spawn list gives 0, and so does a list whose entries all lack a prefab.
      if (ev == null || ev.m_spawn == null) return 0;
      int best = 0;
      foreach (var s in ev.m_spawn) {
        if (s?.m_prefab == null) continue;
        // Taking the maximum means one harsh spawn type sets the level of the whole raid.
        best = Mathf.Max(best, SpeciesLevel(s.m_prefab.name));
      }
      return best;
    }

    // The level a raid holds a point at: its home biome's level.
    // 0 when scaling is off or the raid is no harder than its place.
    public static int RaisedAt(RandomEvent ev, Vector3 at) {
      if (!On || ev == null) return 0;
      int raid = LevelOf(ev);
      int around = BiomeLevels.Now(Heightmap.FindBiome(at));
      // Example: a raid of level 3 at a place of level 1 gives 3; a raid of level 1 at a place of
      // level 3, or two equal levels, gives 0, so a raid never lowers its place.
      return raid <= around ? 0 : raid;
    }

    // The level the active raid's zone is at right now (0 when none).
    internal static int ZoneLevel => area == null ? 0 : areaLevel;

    // A raider of a live raid: take the event's level.
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SetEventCreature))]
    static class Raider {
      static void Postfix(MonsterAI __instance, bool despawn) {
        // Only calls with despawn set are handled, and players and bosses are never raised.
        if (!despawn || !On || __instance == null) return;
        var c = __instance.GetComponent<Character>();
        if (c == null || c.IsPlayer() || c.IsBoss()) return;
        int level = RaidLevels.RaisedAt(RandEventSystem.instance != null
          ? RandEventSystem.instance.GetActiveEvent() : null, c.transform.position);
        // When there is no active event, or its level does not exceed the level at the raider's
        // spot, the raider keeps its normal level.
        if (level <= 0) return;
        int natural = SpeciesLevel(Utils.GetPrefabName(c.gameObject));
        // A prefab that matches no stage falls back to the level of the biome it stands in, and
        // the value passed on is never below 1.
        if (natural <= 0) natural = BiomeLevels.Of(Heightmap.FindBiome(c.transform.position));
        CreatureLevels.Set(c, level, Mathf.Max(1, natural), false);
        Last = (Utils.GetPrefabName(c.gameObject), level, natural);
      }
    }

    // The last raider raised: its prefab, its raised level and its natural one.
    internal static (string prefab, int raised, int natural) Last;

    /// <summary>
    /// Handle returned by CreatureLevels.AddPlaceArea; it is non-null exactly while an area is
    /// registered.
    /// </summary>
    static object area;
    static RandomEvent areaFor;
    static int areaLevel;
    /// <summary>
    /// Time of the next zone check; checks run at most once a second.
    /// </summary>
    static float next;

    // The site around a raid: everything within its event range is that biome up for its
    // remaining life. The zone lives on the event, so an ended raid's zone ends with it.
    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.FixedUpdate))]
    static class Zone {
      static void Postfix(RandEventSystem __instance) {
        if (Time.time < next) return;
        next = Time.time + 1f;
        var ev = __instance.GetActiveEvent();
        int level = ev != null ? RaidLevels.RaisedAt(ev, ev.m_pos) : 0;
        // While the same event keeps the same raised level, the existing area is left in place.
        if (level > 0 && area != null && areaFor == ev && areaLevel == level) return;
        // Any other change (a new event, a new level, or no raise) removes the old area before
        // anything else, so at most one area is ever registered.
        if (area != null) {
          CreatureLevels.RemoveArea(area);
          area = null;
          areaFor = null;
        }
        if (level <= 0) return;
        areaFor = ev;
        areaLevel = level;
        // The area's radius is the event range but never below 10; the level delegate reads
        // areaLevel each time it is called.
        area = CreatureLevels.AddPlaceArea(ev.m_pos, Mathf.Max(10f, ev.m_eventRange),
          () => areaLevel);
      }
    }
  }
}
