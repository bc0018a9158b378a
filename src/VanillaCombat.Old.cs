/*
 * Keeps Valheim's vanilla Combat world modifier in step with a configured level by reading and
 * writing the four global keys that modifier uses. A table of key values per level 0-4 drives both
 * Current, which finds the first level whose keys match the world exactly, and Put, which sets or
 * removes keys to reach a level. After ZoneSystem.Start a decision is scheduled three seconds
 * later. A Game.Update postfix then runs Decide once on the server; it may put a level on a new
 * world and always writes a marker key so later loads skip it. Picked and PresetPicked let the
 * host apply a level directly, and they also set the marker.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static class VanillaCombat
{
    /// <summary>
    /// Levels 0-4 index the values table; WorldOwn (5) lies outside it and means the keys are left
    /// alone.
    /// </summary>
    public const int VeryEasy = 0, Easy = 1, Normal = 2, Hard = 3, VeryHard = 4, WorldOwn = 5;

    /// <summary>
    /// Null until Bind runs. Current falls back to VeryHard and Decide to WorldOwn while it is
    /// null.
    /// </summary>
    public static ConfigEntry<int> Level;

    // The mark of the decision; set on the world, once, on the server.
    private const string Marker = "pov_vcombat";

    // ---- settings ----

    public static void Bind(ConfigFile config)
    {
        Level = RuntimeSettings.Bind(config, "7. Enemy difficulty",
            "Vanilla combat difficulty",
            WorldOwn,
            new ConfigDescription(
                "Valheim's own world modifier Combat: 0 very easy, 1 easy, 2 normal, 3 hard (recommended), 4 very hard, 5 leave the world as it was created (default). The host picks it in the world's first-time setup or later on the World admin page; a value 0-4 here is also set once on a newly created world whose Combat was left at normal. Works on top of the addon difficulty.\n" +
                "Ванильный модификатор мира «Бой»: 0 очень легко, 1 легко, 2 нормально, 3 тяжело (рекомендуем), 4 очень тяжело, 5 - оставить мир, каким его создали (по умолчанию). Хозяин выбирает в первых настройках мира или позже на странице управления миром.",
                new AcceptableValueRange<int>(0, 5)));
        // One-time move for installed copies: the old default 4 was harder than the
        // recommended 3, so a stored 4 becomes 5, once.
        try
        {
            // The flag lives in PlayerPrefs rather than the config, so it is written on the first
            // run whatever value is stored, and a 4 the user picks afterwards is kept.
            if (PlayerPrefs.GetInt("pov.vanilla-combat.default-v2", 0) == 0)
            {
                if (Level.Value == VeryHard)
                {
                    Level.Value = WorldOwn;
                    Plugin.Log?.LogInfo("[Сложность] ванильный бой: старое умолчание «очень тяжело» снято");
                }
                PlayerPrefs.SetInt("pov.vanilla-combat.default-v2", 1);
                PlayerPrefs.Save();
            }
        }
        catch { }
    }

    /// <summary>
    /// Any value outside 0-4, WorldOwn included, reads as the world-own label.
    /// </summary>
    public static string Name(int level)
    {
        switch (level)
        {
            case VeryHard: return L.Id("vanilla-combat.very-hard", "Very hard");
            case Hard: return L.Id("vanilla-combat.hard", "Hard");
            case Normal: return L.Id("vanilla-combat.normal", "Normal");
            case Easy: return L.Id("vanilla-combat.easy", "Easy");
            case VeryEasy: return L.Id("vanilla-combat.very-easy", "Very easy");
            default: return L.Id("vanilla-combat.world-own", "As the world was created");
        }
    }

    public static string Tip(int level)
    {
        switch (level)
        {
            case VeryHard: return L.Id("vanilla-combat.very-hard.tip",
                "Enemies deal 200% damage, are much faster and bigger and gain stars much sooner; you deal 70%.");
            case Hard: return L.Id("vanilla-combat.hard.tip",
                "Enemies deal 150% damage, are faster and bigger and gain stars sooner; you deal 85%.");
            case Normal: return L.Id("vanilla-combat.normal.tip", "Valheim's standard combat.");
            case Easy: return L.Id("vanilla-combat.easy.tip", "Enemies deal 75% damage; you deal 110%.");
            case VeryEasy: return L.Id("vanilla-combat.very-easy.tip",
                "Enemies deal 50% damage and are smaller and slower; you deal 125%.");
            // WorldOwn and out-of-range levels have no tip.
            default: return "";
        }
    }

    // ---- the keys ----
    // The world modifier's global keys, and their values for levels 0-4 (0: key not set).
    private static readonly string[] keys = { "playerdamage", "enemydamage", "enemyspeedsize", "enemyleveluprate" };

    /// <summary>
    /// Rows are levels 0-4 and columns follow keys. For example, Hard sets playerdamage 85,
    /// enemydamage 150, enemyspeedsize 110 and enemyleveluprate 120, while the all-zero Normal row
    /// means every key is absent.
    /// </summary>
    private static readonly int[][] values =
    {
        new[] { 125, 50, 90, 0 },
        new[] { 110, 75, 95, 0 },
        new[] { 0, 0, 0, 0 },
        new[] { 85, 150, 110, 120 },
        new[] { 70, 200, 120, 140 },
    };

    private static string Want(int level, int i)
    {
        // A zero entry gives null, which callers treat as the key being absent. The invariant
        // culture keeps the text free of locale separators so it compares exactly with stored key
        // values. The level must be 0-4 or the array index throws.
        return values[level][i] == 0 ? null : values[level][i].ToString(CultureInfo.InvariantCulture);
    }

    public static int Current
    {
        get
        {
            var zs = ZoneSystem.instance;
            if (zs == null)
            {
                // Before a zone system exists, the configured level stands in, or VeryHard if Bind
                // has not run.
                return Level?.Value ?? VeryHard;
            }
            // A level matches only if every key agrees: a null want needs the key missing,
            // otherwise the stored text must equal the number exactly. The first match wins, so a
            // world with only enemydamage 150 set matches no row and reads as WorldOwn.
            for (int level = 0; level <= VeryHard; level++)
            {
                bool all = true;
                for (int i = 0; i < keys.Length && all; i++)
                {
                    string v;
                    bool has = zs.GetGlobalKey(keys[i], out v);
                    string want = Want(level, i);
                    all = want == null ? !has : has && v == want;
                }
                if (all)
                {
                    return level;
                }
            }
            return WorldOwn;
        }
    }

    private static bool Server
    {
        get
        {
            // Global keys are changed only on the server, and only once the zone system and routed
            // RPC both exist.
            return ZNet.instance != null && ZNet.instance.IsServer() && ZoneSystem.instance != null
                && ZRoutedRpc.instance != null;
        }
    }

    /// <summary>
    /// The level must be 0-4. A key is changed only when it differs, and it is set as one string of
    /// name, space and value, for example "enemydamage 150".
    /// </summary>
    private static void Put(int level)
    {
        var zs = ZoneSystem.instance;
        for (int i = 0; i < keys.Length; i++)
        {
            string want = Want(level, i);
            string v;
            bool has = zs.GetGlobalKey(keys[i], out v);
            if (want == null)
            {
                if (has)
                {
                    zs.RemoveGlobalKey(keys[i]);
                }
            }
            else if (!has || v != want)
            {
                zs.SetGlobalKey(keys[i] + " " + want);
            }
        }
    }

    public static void PresetPicked(int preset)
    {
        // Presets 3 and above force VeryHard into both the config and the world; lighter presets
        // change nothing here.
        if (Server && preset >= 3 && Level != null)
        {
            Level.Value = VeryHard;
            Picked(VeryHard);
        }
    }

    public static void Picked(int level)
    {
        // Clients, WorldOwn and out-of-range values return without touching the world or the
        // marker.
        if (!Server || level < 0 || level > VeryHard)
        {
            return;
        }
        Put(level);
        // The marker stops Decide from later overriding the host's choice.
        ZoneSystem.instance.SetGlobalKey(Marker + " 1");
        Plugin.Log?.LogInfo("[Сложность] ванильный бой выбран хозяином: " + Name(level));
    }

    // ---- the moment ----

    private static float decideAt = -1f;
    private static bool isNew;

    /// <summary>
    /// Runs Decide once the delay set in Start has passed; a decideAt below zero means nothing is
    /// pending. On a client the check keeps failing every frame while decideAt stays set.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Update")]
    private static class First
    {
        private static void Postfix()
        {
            if (decideAt < 0f || Time.unscaledTime < decideAt || !Server)
            {
                return;
            }
            // Cleared before Decide is called, so the decision is attempted only once even if
            // Decide throws.
            decideAt = -1f;
            Decide();
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), "Start")]
    private static class Start
    {
        private static void Postfix()
        {
            // Every zone system start schedules a decision three unscaled seconds later, so the
            // time scale does not stretch the wait.
            decideAt = Time.unscaledTime + 3f;
            // A world with m_needsDB false is taken as newly created.
            isNew = ZNet.World != null && !ZNet.World.m_needsDB;
        }
    }

    // The value the world's starting global keys give a key, if any.
    private static string Started(string key)
    {
        // Each starting key is split on spaces and only an entry of exactly two parts counts. Its
        // name is lowercased before it is compared with the lowercase key, so "EnemyDamage 150"
        // gives "150" for enemydamage, while a one-word entry is skipped.
        var w = ZNet.World;
        if (w?.m_startingGlobalKeys == null)
        {
            return null;
        }
        foreach (var s in w.m_startingGlobalKeys)
        {
            var kv = s.Split(' ');
            if (kv.Length == 2 && kv[0].ToLowerInvariant() == key)
            {
                return kv[1];
            }
        }
        return null;
    }

    // Once per world: a new world whose starting keys name none of the combat keys gets very
    // hard when the chosen preset is 3 or heavier, else the configured level 0-4.
    private static void Decide()
    {
        // The marker key says the decision was made, on new and old worlds alike.
        var zs = ZoneSystem.instance;
        // Once the marker exists, nothing here runs again on that world, whether the level came
        // from Decide or from Picked.
        if (zs.GetGlobalKey(Marker))
        {
            return;
        }
        // Any combat key among the world's starting keys leaves the world as it was created.
        bool named = false;
        foreach (var k in keys)
        {
            if (Started(k) != null)
            {
                named = true;
            }
        }

        if (isNew && !named)
        {
            // A chosen preset of 3 or more overrides the config with VeryHard. Otherwise the
            // config level applies, or WorldOwn when unbound, and 5 fails the range check below so
            // nothing is put.
            int level = DifficultyPreset.Chosen != null && DifficultyPreset.Chosen.Value >= 3
                ? VeryHard
                : Level?.Value ?? WorldOwn;
            if (level >= 0 && level <= 4)
            {
                Put(level);
                Plugin.Log?.LogInfo("[Сложность] новый мир, ванильный бой: " + Name(level));
            }
        }
        // The marker is written even when nothing was put, so an old world, or one with its own
        // combat keys, is settled for good.
        zs.SetGlobalKey(Marker + " 1");
    }

    // ---- for the tests ----

    internal static void TestDecide(bool asNew)
    {
        // Removing the marker first lets a test rerun the decision on a world already decided.
        ZoneSystem.instance.RemoveGlobalKey(Marker);
        isNew = asNew;
        Decide();
    }

    internal static bool Marked
    {
        get { return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(Marker); }
    }

    internal static void TestPut(int level)
    {
        Put(level);
    }
}
