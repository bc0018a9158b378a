/*
 * Writes Valheim's combat world modifier as four global keys, on the host only. When the zone
 * system starts, a decision is scheduled three unscaled seconds later. The Game.Update postfix
 * then runs Decide once. On a new world with no combat keys among its starting keys, Decide writes
 * the configured level, or Very hard under a preset of Hard or above. It always sets a marker key
 * so later loads skip the decision. Picked and PresetPicked write a host's choice at any time and
 * set the same marker, and Current reads the keys back as a level.
 */
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Valheim's own Combat world modifier on top of the addon's difficulty: the chosen level is
/// written as the world's four combat global keys, once on a new world or whenever the host picks it.
/// </summary>
public static class VanillaCombat
{
    /// <summary>
    /// Levels 0-4 are row indices into values. WorldOwn lies past the table and means the keys are
    /// left untouched; Picked and Decide keep this by range checks.
    /// </summary>
    public const int VeryEasy = 0, Easy = 1, Normal = 2, Hard = 3, VeryHard = 4, WorldOwn = 5;

    /// <summary>
    /// Bound to the range 0-5 in Bind, read by Decide for new worlds, and set to Very hard by
    /// PresetPicked.
    /// </summary>
    public static ConfigEntry<int> Level;

    /// <summary>The global key that says this world's combat has been decided.</summary>
    private const string Marker = "pov_vcombat";
    /// <summary>
    /// Set in the ZoneSystem.Start postfix and read by Decide; TestDecide overrides it.
    /// </summary>
    private static bool isNew;

    public static void Bind(ConfigFile config)
    {
        Level = RuntimeSettings.Bind(config, "7. Enemy difficulty", "Vanilla combat difficulty", 5,
            new ConfigDescription(
                "Valheim's own world modifier Combat: 0 very easy, 1 easy, 2 normal, 3 hard (recommended), 4 very hard, 5 leave the world as it was created (default). The host picks it in the world's first-time setup or later on the World admin page; a value 0-4 here is also set once on a newly created world whose Combat was left at normal. Works on top of the addon difficulty.\n"
                + "Ванильный модификатор мира «Бой»: 0 очень легко, 1 легко, 2 нормально, 3 тяжело (рекомендуем), 4 очень тяжело, 5 - оставить мир, каким его создали (по умолчанию). Хозяин выбирает в первых настройках мира или позже на странице управления миром.",
                new AcceptableValueRange<int>(VeryEasy, WorldOwn)));
        // PlayerPrefs belongs to the machine, not the world, so the migration below runs once per
        // installation. Any failure is swallowed and leaves the setting as loaded.
        try
        {
            // Only once: an old default of Very hard goes back to leaving the world as it was created;
            // after that the setting is the host's, and choosing Very hard is still possible.
            if (PlayerPrefs.GetInt("pov.vanilla-combat.default-v2", 0) == 0)
            {
                // Hard + 1 is the value 4, so a saved Very hard from before the flag existed is
                // also moved to WorldOwn. The flag is set either way, so this never repeats.
                if (Level.Value == Hard + 1)
                {
                    Level.Value = WorldOwn;
                    Plugin.Log?.LogInfo("[Difficulty] vanilla combat: old default 'very hard' removed");
                }
                PlayerPrefs.SetInt("pov.vanilla-combat.default-v2", 1);
                PlayerPrefs.Save();
            }
        }
        catch { }
    }

    public static string Name(int level)
    {
        switch (level)
        {
            case VeryHard: return L.Id("vanilla-combat.very-hard", "Very hard");
            case Hard: return L.Id("vanilla-combat.hard", "Hard");
            case Normal: return L.Id("vanilla-combat.normal", "Normal");
            case Easy: return L.Id("vanilla-combat.easy", "Easy");
            case VeryEasy: return L.Id("vanilla-combat.very-easy", "Very easy");
        }
        // WorldOwn and any value outside 0-4 fall through to the world-own label.
        return L.Id("vanilla-combat.world-own", "As the world was created");
    }

    public static string Tip(int level)
    {
        switch (level)
        {
            case VeryHard: return L.Id("vanilla-combat.very-hard.tip", "Enemies deal 200% damage, are much faster and bigger and gain stars much sooner; you deal 70%.");
            case Hard: return L.Id("vanilla-combat.hard.tip", "Enemies deal 150% damage, are faster and bigger and gain stars sooner; you deal 85%.");
            case Normal: return L.Id("vanilla-combat.normal.tip", "Valheim's standard combat.");
            case Easy: return L.Id("vanilla-combat.easy.tip", "Enemies deal 75% damage; you deal 110%.");
            case VeryEasy: return L.Id("vanilla-combat.very-easy.tip", "Enemies deal 50% damage and are smaller and slower; you deal 125%.");
        }
        // WorldOwn and any other value outside 0-4 have no tip.
        return "";
    }

    // The keys Valheim itself reads, and what each level writes into them; 0 leaves the key out.
    private static readonly string[] keys = { "playerdamage", "enemydamage", "enemyspeedsize", "enemyleveluprate" };

    /// <summary>
    /// Rows are indexed by level and columns by the keys array; the all-zero Normal row means all
    /// four keys are absent.
    /// </summary>
    private static readonly int[][] values =
    {
        /* VeryEasy */ new[] { 125, 50, 90, 0 },
        /* Easy     */ new[] { 110, 75, 95, 0 },
        /* Normal   */ new[] { 0, 0, 0, 0 },
        /* Hard     */ new[] { 85, 150, 110, 120 },
        /* VeryHard */ new[] { 70, 200, 120, 140 },
    };

    /// <summary>The level the world's keys match, or WorldOwn when they match none.</summary>
    public static int Current
    {
        get
        {
            ZoneSystem zone = ZoneSystem.instance;
            // Without a zone system there are no keys to read, so the configured level is
            // returned, or VeryHard when the setting is not bound.
            if (zone == null)
                return Level?.Value ?? VeryHard;
            // A level matches only when every nonzero key holds exactly that decimal string and
            // every zero key is absent. Example: Hard needs playerdamage 85, enemydamage 150,
            // enemyspeedsize 110 and enemyleveluprate 120. A world with only enemydamage 150
            // matches no row and yields WorldOwn.
            for (int level = 0; level <= VeryHard; level++)
            {
                bool same = true;
                for (int key = 0; key < keys.Length & same; key++)
                {
                    bool has = zone.GetGlobalKey(keys[key], out string value);
                    string want = Want(level, key);
                    same = want == null ? !has : has && value == want;
                }
                if (same)
                    return level;
            }
            return WorldOwn;
        }
    }

    /// <summary>The value a key should hold for a level - null when it should not be set at all.</summary>
    private static string Want(int level, int key)
    {
        int value = values[level][key];
        // Invariant culture keeps the digits free of local formatting, so the string comparison in
        // Current matches what Put wrote.
        return value == 0 ? null : value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only the host writes keys; on a client, every write path returns without effect.
    /// </summary>
    private static bool Server => ZNet.instance != null && ZNet.instance.IsServer()
        && ZoneSystem.instance != null && ZRoutedRpc.instance != null;

    /// <summary>
    /// Only differences are written. Keys the level leaves out are removed, missing or differing
    /// keys are set as one 'name value' string, and matching keys stay. Callers check Server first,
    /// since the zone system is used unchecked here.
    /// </summary>
    private static void Put(int level)
    {
        ZoneSystem zone = ZoneSystem.instance;
        for (int key = 0; key < keys.Length; key++)
        {
            string want = Want(level, key);
            bool has = zone.GetGlobalKey(keys[key], out string value);
            if (want == null)
            {
                if (has)
                    zone.RemoveGlobalKey(keys[key]);
            }
            else if (!has || value != want)
                zone.SetGlobalKey(keys[key] + " " + want);
        }
    }

    /// <summary>A preset of Hard or above takes Very hard combat with it.</summary>
    public static void PresetPicked(int preset)
    {
        // Presets below Hard leave combat alone; a preset of Hard or above overwrites the saved
        // setting as well as the world.
        if (!Server || preset < Hard || Level == null)
            return;
        Level.Value = VeryHard;
        Picked(VeryHard);
    }

    /// <summary>The host picked a level: write it and mark the world as decided.</summary>
    public static void Picked(int level)
    {
        // WorldOwn and out-of-range levels are ignored, so picking 'as created' leaves the world's
        // keys and marker as they are.
        if (!Server || level < VeryEasy || level > VeryHard)
            return;
        Put(level);
        // The marker stops Decide from later overriding the host's choice.
        ZoneSystem.instance.SetGlobalKey(Marker + " 1");
        Plugin.Log?.LogInfo("[Difficulty] vanilla combat chosen by the host: " + Name(level));
    }

    /// <summary>
    /// Returns the value of a key among the world's starting global keys, matched on the lowercased
    /// name. Lines that are not exactly two space-separated parts are skipped, and null means not
    /// found.
    /// </summary>
    private static string Started(string key)
    {
        World world = ZNet.World;
        if (world?.m_startingGlobalKeys == null)
            return null;
        foreach (string line in world.m_startingGlobalKeys)
        {
            string[] pair = line.Split(' ');
            if (pair.Length == 2 && pair[0].ToLowerInvariant() == key)
                return pair[1];
        }
        return null;
    }

    /// <summary>Once per world: a new world that started without any of the combat keys gets the
    /// configured level, or Very hard under a preset of Hard or above.</summary>
    private static void Decide()
    {
        ZoneSystem zone = ZoneSystem.instance;
        if (zone.GetGlobalKey(Marker))
            return;
        // Any combat key among the starting keys means Combat was set at world creation, and
        // Decide leaves it in place.
        bool remembered = false;
        foreach (string key in keys)
            remembered |= Started(key) != null;
        if (isNew && !remembered)
        {
            // A Hard or higher preset wins over the setting; with neither set, WorldOwn results
            // and nothing is written.
            int combat = DifficultyPreset.Chosen != null && DifficultyPreset.Chosen.Value >= Hard
                ? VeryHard : Level?.Value ?? WorldOwn;
            if (combat >= VeryEasy && combat <= VeryHard)
            {
                Put(combat);
                Plugin.Log?.LogInfo($"[Difficulty] new world, vanilla combat: {Name(combat)}");
            }
        }
        // Set on every run, including old worlds and worlds left as they were, so each world is
        // decided only once.
        zone.SetGlobalKey(Marker + " 1");
    }

    /// <summary>
    /// Clears the marker and forces the new-world flag, so Decide runs again at once instead of
    /// waiting for the scheduled frame.
    /// </summary>
    internal static void TestDecide(bool asNew)
    {
        ZoneSystem.instance.RemoveGlobalKey(Marker);
        isNew = asNew;
        Decide();
    }

    internal static bool Marked => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(Marker);

    internal static void TestPut(int level) => Put(level);

    /// <summary>
    /// Negative means nothing is scheduled; otherwise it is the unscaled time after which the first
    /// Game.Update on the host runs Decide.
    /// </summary>
    private static float decideAt = -1f;

    [HarmonyPatch(typeof(Game), "Update")]
    private static class First
    {
        private static void Postfix()
        {
            if (decideAt < 0 || Time.unscaledTime < decideAt || !Server)
                return;
            // Cleared before Decide, so it runs once per zone system start even if Decide throws.
            decideAt = -1f;
            Decide();
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), "Start")]
    private static class Start
    {
        private static void Postfix()
        {
            // Decide is delayed by three unscaled seconds, and a world whose m_needsDB is false
            // counts as new.
            decideAt = Time.unscaledTime + 3f;
            isNew = ZNet.World != null && !ZNet.World.m_needsDB;
        }
    }
}
