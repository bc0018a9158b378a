/*
 * Turns one stored preset number into a full set of creature difficulty settings, and keeps that
 * choice, a mirrored text dropdown and an applied-marker in agreement. It also holds a cached list
 * of host-disabled talents. Bind reads the raw config file first, binds the preset entry and runs
 * numbered one-time migrations guarded by a stored schema counter. It then binds the food and
 * rested multipliers, hooks change handlers and decides whether to lay out the preset now. Lay
 * resets every owned setting to its default and then writes the preset's numbers from a Deal,
 * recording the result so a later start leaves host edits alone.
 */
using System;
using System.IO;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// One switch for the whole server. Zero is vanilla; the others hand out tested values,
    /// including rarity and star stacking.
    /// </summary>
    public static class DifficultyPreset
    {
        // DO NOT REORDER: the index is stored in every server's config file.
        public const int Vanilla = 0, Easy = 1, Normal = 2, Hard = 3, Merciless = 4;
        public const int AbsoluteEvil = 5;
        /// <summary>
        /// Count is one past the last index, so Valid and the name array in BindDropdown cover
        /// indexes 0 through 5.
        /// </summary>
        public const int Count = 6;

        /// <summary>The host's choice. Bound once in Plugin.Awake; navigation and scaling read it live.</summary>
        public static ConfigEntry<int> Chosen;
        /// <summary>
        /// Text mirror of Chosen for the main-settings dropdown; BindDropdown keeps the two in step
        /// in both directions.
        /// </summary>
        public static ConfigEntry<string> DisplayChoice;

        /// <summary>
        /// Set while Lay runs, so a change event raised by its own writes cannot start a second,
        /// nested layout.
        /// </summary>
        static bool laying;
        /// <summary>
        /// Preset index last laid out, or -1 when none has been recorded; Bind compares it with
        /// Chosen to decide whether to lay out on start.
        /// </summary>
        static ConfigEntry<int> laid;

        /// <summary>
        /// Range check against Count: Valid(5) is true, while Valid(6) and Valid(-1) are false.
        /// </summary>
        public static bool Valid(int what) { return what >= 0 && what < Count; }

        /// <summary>
        /// Category label for the dropdown; the config section itself stays the literal "0. Main
        /// settings", which is what FileChoice looks for.
        /// </summary>
        public static string MainCategory => "0. " + L.Id("config.main", "Main settings");

        /// <summary>
        /// This set is the single source for how a preset treats a number.
        /// </summary>
        sealed class Deal
        {
            /// <summary>
            /// Copied into EnemyDifficulty.LadderScale; only Vanilla uses 0.
            /// </summary>
            public float Ladder;
            public float Health = 1f, Damage = 1f;
            public float Density = 1.38f;
            /// <summary>
            /// Normal's initializer leaves Penetration and Power unset, so Normal takes these
            /// defaults of 1.
            /// </summary>
            public float Penetration = 1f;
            /// <summary>
            /// Star is a whole percent, divided by 100 before it reaches RarityRoll.StarChance;
            /// MaxStars goes to RarityRoll.MaxStars unchanged.
            /// </summary>
            public int Star, MaxStars;
            /// <summary>
            /// Written to both EnemyDifficulty.PresetHealth and PresetDamage; only Absolute Evil
            /// raises it, to 2.
            /// </summary>
            public float Power = 1f;
        }

        /// <summary>
        /// Vanilla zeroes ladder, health, damage and penetration; Lay also switches rarity rolls
        /// off for it.
        /// </summary>
        static readonly Deal vanilla = new Deal { Ladder = 0f, Health = 0f, Damage = 0f, Density = 1.15f, Penetration = 0f, Star = 10, MaxStars = 2 };
        static readonly Deal easy = new Deal { Ladder = 1f, Health = 0.2f, Damage = 0.25f, Density = 0.75f, Penetration = 0.2f, Star = 12, MaxStars = 4 };
        static readonly Deal normal = new Deal { Ladder = 1f, Health = 1f, Damage = 1f, Density = 1.38f, Star = 18, MaxStars = 5 };
        static readonly Deal hard = new Deal { Ladder = 1f, Health = 1.2f, Damage = 1.5f, Density = 1.73f, Penetration = 1.15f, Star = 24, MaxStars = 7 };
        static readonly Deal merciless = new Deal { Ladder = 1f, Health = 1.5f, Damage = 2f, Density = 2.13f, Penetration = 1.3f, Star = 30, MaxStars = 8 };
        static readonly Deal absoluteEvil = new Deal { Ladder = 1f, Health = 1.5f, Damage = 2f, Density = 2.13f, Penetration = 2.6f, Star = 60, MaxStars = 16, Power = 2f };
        /// <summary>
        /// Any index outside the named ones falls through to Normal, so DealOf(9) and DealOf(-1)
        /// both return the Normal values.
        /// </summary>
        static Deal DealOf(int want) =>
            want == AbsoluteEvil ? absoluteEvil :
            want == Merciless ? merciless :
            want == Hard ? hard :
            want == Easy ? easy :
            want == Vanilla ? vanilla :
            normal;

        /// <summary>
        /// Example: MaxStarsOf(AbsoluteEvil) is 16, MaxStarsOf(Easy) is 4, and
        /// PowerOf(AbsoluteEvil) below is 2.
        /// </summary>
        public static int MaxStarsOf(int want) { return DealOf(want).MaxStars; }
        public static float PowerOf(int want) { return DealOf(want).Power; }

        public static void Bind(ConfigFile config)
        {
            // The choice as saved in the file before binding, for the numbering migration below.
            int rollChoice = Normal;
            // Whether a config file existed before binding; only then can it hold an older choice
            // or lack the applied-marker.
            bool saved = File.Exists(config.ConfigFilePath);
            if (saved)
            {
                // Tracks the latest section header, so only the preset line inside the
                // creature-rarity section counts.
                string current = "";
                foreach (string line in File.ReadLines(config.ConfigFilePath))
                {
                    string stripped = line.Trim();
                    if (stripped.StartsWith("[")) current = stripped;
                    // The loop does not stop at a match, so the last such line wins; a value that
                    // fails to parse leaves rollChoice at 0, which matters only because the check
                    // below looks for 5.
                    if (current == "[" + CreatureRarity.Section + "]" && stripped.StartsWith("Difficulty preset ="))
                        int.TryParse(stripped.Substring(stripped.IndexOf('=') + 1).Trim(), out rollChoice);
                }
            }
            // Hidden from the configuration manager; the visible control is the text dropdown
            // bound in BindDropdown, which writes back to this entry.
            Chosen = RuntimeSettings.Bind(config, CreatureRarity.Section, "Difficulty preset", Normal,
                new ConfigDescription(
                    "One switch for the whole server: 0 vanilla, 1 easy, 2 normal, 3 hard, 4 merciless, " +
                    "5 absolute evil. The existing Use my own difficulty checkbox enables custom settings. Picking one lays out every knob under difficulty and rarity; " +
                    "after that you are free to change any of them.\n" +
                    "Один переключатель на весь сервер: 0 - ванильный, 1 - лёгкий, 2 - нормальный, " +
                    "3 - сложный, 4 - жесточайший, 5 - абсолютное зло. Собственные настройки включаются " +
                    "галочкой Use my own difficulty. Выбор раскладывает все ручки сложности и редкости; дальше правь любую.",
                    new AcceptableValueRange<int>(Vanilla, AbsoluteEvil),
                    new ConfigurationManagerAttributes { Browsable = false }));

            // Applied-marker: the preset's effect is laid out once, when chosen, and afterwards
            // the individual settings rule. Changing the preset again lays it out. It is internal
            // bookkeeping, so it stays hidden from the configuration manager.
            laid = config.Bind(CreatureRarity.Section, "Difficulty preset applied", -1,
                new ConfigDescription("Which preset was last laid out over the individual settings.", null,
                    new ConfigurationManagerAttributes { Browsable = false }));

            // Its own version marker for the one-time migrations of the preset settings.
            ConfigEntry<int> schema = config.Bind(CreatureRarity.Section, "Difficulty preset schema", 0,
                new ConfigDescription("Internal preset numbering migration version.", null,
                    new ConfigurationManagerAttributes { Browsable = false }));
            // Each step runs once because the counter is saved; a fresh file runs every step in
            // order, and an existing one runs only the steps above its stored number.
            if (schema.Value < 1)
            {
                // Compares the number read from the file before binding; a stored 5 is moved to
                // Vanilla.
                if (rollChoice == 5) Chosen.Value = Vanilla;
                schema.Value = 1;
            }

            // With Hard chosen, the star chance becomes 24 / 100 = 0.24.
            if (schema.Value < 2)
            {
                // Star chance moves to the chosen preset's number.
                Put(RarityRoll.StarChance, DealOf(Chosen.Value).Star / 100f);
                schema.Value = 2;
            }

            if (schema.Value < 3)
            {
                // Armor penetration is laid out once from the chosen preset; vanilla keeps its own.
                if (Chosen.Value != Vanilla)
                    EnemyDifficulty.LayArmorPen(DealOf(Chosen.Value).Penetration);
                schema.Value = 3;
            }

            // Lay also writes the applied-marker here, so a file passing this step normally skips
            // the marker-less branch at the end of Bind.
            if (schema.Value < 4) { Lay(); schema.Value = 4; }
            if (schema.Value < 5)
            {
                // Steps 5, 6 and 8 chain on the star cap: a stored 2 becomes 5, then 8, then the
                // chosen preset's own cap, e.g. 7 under Hard; a value that misses the exact number
                // a step looks for is left alone.
                if (RarityRoll.MaxStars != null && RarityRoll.MaxStars.Value == 2) RarityRoll.MaxStars.Value = 5;
                schema.Value = 5;
            }

            if (schema.Value < 6)
            {
                // The earlier guess of 5 for Normal was retuned to 8.
                if (RarityRoll.MaxStars != null && RarityRoll.MaxStars.Value == 5) RarityRoll.MaxStars.Value = 8;
                schema.Value = 6;
            }

            // Boss stars are laid out once here for the chosen preset; Lay repeats this on every
            // later layout.
            if (schema.Value < 7) { BossStars.Lay(Chosen.Value); schema.Value = 7; }

            if (schema.Value < 8)
            {
                // An old star cap of 8 moves to the chosen preset's own cap.
                if (RarityRoll.MaxStars != null && RarityRoll.MaxStars.Value == 8) Put(RarityRoll.MaxStars, DealOf(Chosen.Value).MaxStars);
                schema.Value = 8;
            }
            if (schema.Value < 9)
            {
                EnemyDifficulty.MoveDefault(true, EnemyDifficulty.PreT1698Health);
                EnemyDifficulty.MoveDefault(false, EnemyDifficulty.PreT1698Damage);
                schema.Value = 9;
            }

            // Density is moved only where the stored value matches the preset's old number.
            if (schema.Value < 10)
            {
                DifficultyPreset.Deal target = DealOf(Chosen.Value);
                // The stored density times 1.15 is compared with the preset's number. With Normal
                // chosen, a stored 1.2 gives 1.38 and is replaced by 1.38, while a stored 1.5
                // gives 1.725 and is kept.
                if (SpawnDensity.Density != null && Mathf.Abs(SpawnDensity.Density.Value * 1.15f - target.Density) < 0.02f)
                    Put(SpawnDensity.Density, target.Density);
                schema.Value = 10;
            }

            // Vanilla keeps its ladder untouched; every other preset passes its penetration value
            // to MoveLadder once.
            if (schema.Value < 11) { if (Chosen.Value != Vanilla) EnemyDifficulty.MoveLadder(DealOf(Chosen.Value).Penetration); schema.Value = 11; }
            if (schema.Value < 12)
            {
                // Only the exact old written value of 1.3 moves to the new default;
                // hosts who moved it keep their value.
                var headsmanModifier = ModifierTuning.HeadsmanBlow.Entry;
                // Mathf.Approximately allows only float rounding, so values such as 1.31 or 1.25
                // stay as written.
                if (headsmanModifier != null && Mathf.Approximately(headsmanModifier.Value, 1.3f))
                    headsmanModifier.Value = ModifierTuning.HeadsmanBlow.Default;
                schema.Value = 12;
            }

            // The Vanilla-or-not default only takes effect when the entry is missing from the
            // file; an existing value is kept until the preset changes.
            Plugin.FoodBaseMultiplier = RuntimeSettings.Bind(config, "1. Balance", "Global food multiplier", Chosen.Value == Vanilla ? 1f : 0.65f,
                new ConfigDescription("Base health, stamina and eitr from all food, before nourishment and other tree bonuses. Does not change food duration, regeneration or innate player stats. Preset selection resets this to 1 for Vanilla and 0.65 otherwise; the host can then adjust it independently.", new AcceptableValueRange<float>(.1f, 1f)));
            Plugin.RestedBaseMultiplier = RuntimeSettings.Bind(config, "1. Balance", "Global rested multiplier", Chosen.Value == Vanilla ? 1f : .5f, new ConfigDescription("Strength of the vanilla Rested buff: its health, stamina and eitr regeneration bonus, before Rested power and other tree bonuses. Its duration has its own setting; Rested charges are not changed. Preset selection resets this to 1 for Vanilla and 0.5 otherwise; the host can then adjust it independently.", new AcceptableValueRange<float>(.1f, 1f)));
            Plugin.RestedDurationMultiplier = RuntimeSettings.Bind(config, "1. Balance", "Global rested duration multiplier", Chosen.Value == Vanilla ? 1f : .85f, new ConfigDescription("Duration of the vanilla Rested buff (5 minutes plus a minute per comfort level above 1), before tree duration bonuses. Rested charges are not changed. Preset selection resets this to 1 for Vanilla and 0.85 otherwise; the host can then adjust it independently.", new AcceptableValueRange<float>(.1f, 1f)));
            // On a host, a new preset resets the three multipliers to 1 for Vanilla and to 0.65,
            // 0.5 and 0.85 otherwise, then lays out the preset. During a batch apply or on a
            // client only Lay is called, and Lay returns early in both cases.
            Chosen.SettingChanged += (s, e) => { if (!RuntimeSettings.ApplyingBatch && !DifficultyAdmin.IsClient) { Plugin.FoodBaseMultiplier.Value = Chosen.Value == Vanilla ? 1f : .65f; Plugin.RestedBaseMultiplier.Value = Chosen.Value == Vanilla ? 1f : .5f; Plugin.RestedDurationMultiplier.Value = Chosen.Value == Vanilla ? 1f : .85f; } Lay(); };
            // Bound after the handler above, so a choice that BindDropdown adopts from the file
            // goes through the multiplier reset and Lay.
            BindDropdown(config);
            PassiveTree.UI.SetupWizard.Bind(config);
            // A file without the applied-marker predates it: the choice in the file is treated
            // as already laid out, so the host's own edits stay.
            if (laid.Value < 0 && saved)
            {
                // Recording the current choice as laid makes later starts skip Lay until the
                // preset changes.
                laid.Value = Chosen.Value;
                Plugin.Log?.LogInfo("[Difficulty] preset " + Name(Chosen.Value) + " treated as already applied - file edits stay");
            }
            else if (laid.Value != Chosen.Value) Lay();
            else Plugin.Log?.LogInfo("[Difficulty] preset " + Name(Chosen.Value) + " already applied, knobs left alone");
        }

        static void BindDropdown(ConfigFile config)
        {
            // The value names as stored in the config file.
            string[] names = new string[Count];
            // names[i] is the ConfigName of index i, so Array.IndexOf on a dropdown value gives
            // the preset index back.
            for (int i = 0; i < names.Length; i++) names[i] = ConfigName(i);
            ConfigEntry<string> choice = DisplayChoice = config.Bind("0. Main settings", "Difficulty", names[Normal],
                new ConfigDescription(
                    "Difficulty preset for the world. Choosing one lays its numbers out once; after that " +
                    "every setting is yours.\n" +
                    "Пресет сложности мира. Выбор раскладывает его числа один раз; дальше настройки остаются за тобой.",
                    new AcceptableValueList<string>(names),
                    new ConfigurationManagerAttributes
                    {
                        Category = MainCategory, DispName = L.Id("config.difficulty", "Difficulty"),
                        Order = 1000, IsAdvanced = false
                    }));
            // Guards the dropdown handler: while sync writes the dropdown, the handler returns at
            // once instead of treating the write as a new pick.
            bool syncing = false;
            Action sync = () =>
            {
                // On a client the dropdown is not overwritten with the local Chosen value.
                if (DifficultyAdmin.IsClient) return;
                syncing = true;
                // finally clears the flag even if setting the value throws, so later picks are not
                // ignored.
                try { choice.Value = names[Chosen.Value]; } finally { syncing = false; }
            };
            int fromFile = FileChoice(config.ConfigFilePath);
            // The file's Difficulty text wins only when it names another preset and the current
            // choice is already laid out. For example, Chosen 2 with marker 2 and a file reading
            // "Hard" switches Chosen to 3, and its handler lays Hard out.
            if (fromFile >= 0 && fromFile != Chosen.Value && laid != null && laid.Value == Chosen.Value)
            {
                Plugin.Log?.LogInfo("[Difficulty] the file selects preset " + names[fromFile] + " - applying it");
                Chosen.Value = fromFile;
            }
            // Brings the dropdown in line with Chosen after any adoption above.
            sync();
            choice.SettingChanged += (a, b) =>
            {
                if (syncing) return;
                // Exact, case-sensitive match against the stored names; an unknown text gives -1,
                // nothing is selected, and the sync below writes the current preset back.
                int key = Array.IndexOf(names, choice.Value);
                if (key >= 0)
                {
                    // Offline single player is a plain config file: no host, not even a
                    // listen server, so the request below would go nowhere.
                    if (ZNet.instance == null || Player.m_localPlayer == null) Chosen.Value = key;
                    else DifficultyAdmin.Select(key);
                }
                // Writes the current Chosen back to the dropdown right away; the two subscriptions
                // below sync it again whenever Chosen or RuntimeSettings changes later.
                sync();
            };
            Chosen.SettingChanged += (a, b) => sync();
            RuntimeSettings.Changed += sync;
        }

        /// <summary>
        /// Reads the raw file for the dropdown's line and returns the index whose ConfigName or
        /// Name matches ignoring case. It returns -1 when the file is missing, the line is absent,
        /// its value matches no preset or reading throws.
        /// </summary>
        static int FileChoice(string path)
        {
            try
            {
                if (!File.Exists(path)) return -1;
                string section = "";
                foreach (string line in File.ReadLines(path))
                {
                    string s = line.Trim();
                    if (s.StartsWith("[")) section = s;
                    // "Difficulty preset =" does not start with "Difficulty =", so only the
                    // dropdown's own key matches.
                    if (section != "[0. Main settings]" || !s.StartsWith("Difficulty =")) continue;
                    string value = s.Substring(s.IndexOf('=') + 1).Trim();
                    for (int i = 0; i < Count; i++)
                        if (string.Equals(value, ConfigName(i), StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(value, Name(i), StringComparison.OrdinalIgnoreCase)) return i;
                    // Only the first Difficulty line in the section is considered; an unrecognized
                    // value ends the search.
                    return -1;
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[Difficulty] settings file not read: " + e.Message); }
            return -1;
        }

        /// <summary>The value the configuration file stores: stable, identical on every client.</summary>
        public static string ConfigName(int what)
        {
            return what == AbsoluteEvil ? "Absolute Evil" :
                what == Merciless ? "Merciless" :
                what == Hard ? "Hard" :
                what == Easy ? "Easy" :
                what == Vanilla ? "Vanilla creatures" :
                "Normal";
        }

        /// <summary>
        /// Does nothing while already laying, during a RuntimeSettings batch, before Bind or on a
        /// client; otherwise it rewrites every owned setting from the chosen Deal.
        /// </summary>
        public static void Lay()
        {
            if (laying || RuntimeSettings.ApplyingBatch || Chosen == null) return;
            if (DifficultyAdmin.IsClient) return;

            int want = Chosen.Value;
            Deal target = DealOf(want);
            laying = true;
            try
            {
                // Owned entries go back to their defaults first; the preset's numbers then follow.
                foreach (ConfigEntryBase entry in RuntimeSettings.EffectiveEntries())
                {
                    // Keys are built as Section/Key to match the strings in Owns. Resetting first
                    // means an owned setting the preset does not write ends at its default, not at
                    // a value left from an earlier preset.
                    if (Owns($"{entry.Definition.Section}/{entry.Definition.Key}"))
                        entry.BoxedValue = entry.DefaultValue;
                }
                EnemyDifficulty.ApplyPresetDefaults(want == Vanilla, target.Penetration);
                // Rarity rolls stay on for every preset except Vanilla.
                if (RarityRoll.Enabled != null) RarityRoll.Enabled.Value = want != Vanilla;
                Put(EnemyDifficulty.HealthScale, target.Health);
                Put(EnemyDifficulty.DamageScale, target.Damage);
                Put(EnemyDifficulty.PresetHealth, target.Power);
                Put(EnemyDifficulty.PresetDamage, target.Power);
                Put(SpawnDensity.Density, target.Density);
                // The three biome experience settings get the same values under every preset:
                // grace 0, full gap 10 and floor 0.05.
                Put(Plugin.BiomeXpGrace, 0);
                Put(Plugin.BiomeXpFullGap, 10);
                Put(Plugin.BiomeXpFloor, 0.05f);
                Put(EnemyDifficulty.LadderScale, target.Ladder);
                // Percent to fraction: Merciless's 30 becomes 0.3.
                Put(RarityRoll.StarChance, target.Star / 100f);
                Put(RarityRoll.MaxStars, target.MaxStars);
                BossStars.Lay(want);
                if (RaidLevels.Enabled != null)
                {
                    // Only Merciless and Absolute Evil turn raid levels on, and the entry is
                    // written only when it differs.
                    bool menace = RaidsAtBiomeLevel(want);
                    if (RaidLevels.Enabled.Value != menace) RaidLevels.Enabled.Value = menace;
                }
                ModifierTuning.ResetAll();
                // Recording the laid preset lets the next Bind see the marker equal to Chosen and
                // leave the host's later edits alone.
                if (laid != null) laid.Value = want;
                Plugin.Log?.LogInfo("[Difficulty] preset: " + Name(want));
            }
            finally { laying = false; }
        }

        /// <summary>Whether raids follow the biome level under this preset.</summary>
        public static bool RaidsAtBiomeLevel(int want)
        {
            // Relies on the preset order: 4 and 5 return true, while 0 to 3 return false.
            return want >= Merciless;
        }

        /// <summary>
        /// The settings a preset owns and puts back to their defaults when it is laid out.
        /// </summary>
        public static bool Owns(string key)
        {
            // Keys are "Section/Key" strings compared exactly and case-sensitively. For example,
            // "8. World creatures/Creature density" is owned, while keys outside this list and the
            // enemy-difficulty section are not.
            if (key == "8. World creatures/Creature density" ||
                key == "2. Experience and levels/Biome levels forgiven" ||
                key == "2. Experience and levels/Biome gap at the floor" ||
                key == "2. Experience and levels/Biome experience floor") return true;
            // Everything in the enemy-difficulty section is owned except the listed keys, which
            // Lay's reset loop therefore leaves as they are.
            return key.StartsWith("7. Enemy difficulty/", StringComparison.Ordinal) &&
                    key != "7. Enemy difficulty/Difficulty preset" &&
                    key != "7. Enemy difficulty/Difficulty preset applied" &&
                    key != "7. Enemy difficulty/Use my own difficulty" &&
                    key != "7. Enemy difficulty/Vanilla combat difficulty" &&
                    key != "7. Enemy difficulty/Global enemy offense" &&
                    key != "7. Enemy difficulty/Global enemy defense" &&
                    key != "7. Enemy difficulty/Stars instead of modifiers when tamed";
        }

        static void Put(ConfigEntry<float> entry, float value)
        {
            // Writes only when the value differs beyond float rounding, so a setting already at
            // the preset's number is not rewritten; a null entry is ignored.
            if (entry != null && !Mathf.Approximately(entry.Value, value)) entry.Value = value;
        }
        static void Put(ConfigEntry<int> entry, int value)
        {
            // Same rule for whole numbers: null entries and equal values are skipped.
            if (entry != null && entry.Value != value) entry.Value = value;
        }

        /// <summary>
        /// The translated display name of a preset.
        /// </summary>
        public static string Name(int what)
        {
            if (what == AbsoluteEvil) return L.Id("difficulty.absolute-evil", "Absolute Evil");
            if (what == Merciless) return L.Id("difficulty.merciless", "Merciless");
            if (what == Hard) return L.Id("difficulty.hard", "Hard");
            if (what == Normal) return L.Id("difficulty.normal", "Normal");
            if (what == Easy) return L.Id("difficulty.easy", "Easy");
            if (what == Vanilla) return L.Id("difficulty.vanilla", "Vanilla creatures");
            // Any index outside 0 to 5, such as -1, gets the own-settings text.
            return L.Id("difficulty.own", "Own settings");
        }

        public static string Tip(int what)
        {
            if (what == AbsoluteEvil) return L.Id("difficulty.absolute-evil.about", "You will have to understand how the mechanics work: of your build, of the whole addon and of your enemies. A hard preset that sets a hard challenge.");
            if (what == Merciless) return L.Id("difficulty.merciless.about", "A challenge for experienced players: be ready to think your build through and press the right buttons on time.");
            if (what == Hard) return L.Id("difficulty.hard.about", "A step up from Normal that asks a little more of you, but it is still not difficult.");
            if (what == Normal) return L.Id("difficulty.normal.about", "Play through the whole game without thinking about builds or difficulty. Any build will do, and you will not run into trouble.");
            if (what == Easy) return L.Id("difficulty.easy.tip", "Gentler scaling and fewer dangerous enemies for a calmer journey.");
            if (what == Vanilla) return L.Id("difficulty.vanilla.about", "Not a difficulty at all: creatures stay as in Valheim, with no biome scaling, rarity, modifiers or extra loot. It is here just in case.");
            // Unknown indexes have no tip and return an empty string.
            return "";
        }
    }

    /// <summary>
    /// Host-disabled profession talents. Default: every talent plays.
    /// </summary>
    public static class DisabledTalents
    {
        public static ConfigEntry<string> Setting;
        public const string Section = "9. Profession talents";

        /// <summary>
        /// Copy of the setting text the off set was last built from; null forces Off to rebuild on
        /// its next call.
        /// </summary>
        static string parsed;

        public static void Bind(ConfigFile config)
        {
            Setting = RuntimeSettings.Bind(config, Section, "Disabled talents", "",
                new ConfigDescription(
                    "Advanced: a comma separated list of options to turn off in the main tree's convenience mastery, " +
                    "e.g. \"conv:PortalMetal\". The craft tree's mastery options have their own switches below."));
            // An edit clears the cached parse before the tree is rebuilt, so Off parses the new
            // text the next time it is asked.
            Setting.SettingChanged += (_, __) => { Forget(); Plugin.RebuildTree(true); };
            RuntimeSettings.Changed += Forget;
        }

        static void Forget() { parsed = null; }

        static HashSet<string> Off()
        {
            // Before Bind, Setting is null and counts as empty; since parsed starts as null, the
            // first call always parses.
            string now = Setting?.Value ?? "";
            // Reuses the set while the text is unchanged.
            if (parsed == now) return off;
            parsed = now;
            off.Clear();
            // Example: "conv:PortalMetal, ,foo" yields conv:PortalMetal and foo; blanks are
            // dropped and duplicates collapse in the set.
            foreach (string raw in now.Split(','))
            {
                string key = raw.Trim();
                if (key.Length > 0) off.Add(key);
            }
            return off;
        }

        /// <summary>True when a convenience mastery was disabled by this server's host.</summary>
        public static bool Convenience(Stat stat)
        {
            // An empty list answers false before any key string is built.
            HashSet<string> disabled = Off();
            if (disabled.Count == 0) return false;
            // Attribute stats can never be disabled, even when listed.
            if (stat == Stat.AttrStrength || stat == Stat.AttrDexterity || stat == Stat.AttrIntelligence) return false;
            // The key is "conv:" plus the stat's enum name, matched ignoring case through off's
            // comparer, so an upper-case "CONV:" prefix also counts.
            return disabled.Contains("conv:" + stat);
        }

        /// <summary>True when a trade talent was disabled by this server's host: the list names it by its
        /// talent key, "prof." + node id + ".a" or ".b" (k = 1 is B).</summary>
        public static bool Talent(string tradeId, string nodeId, int k)
        {
            HashSet<string> disabled = Off();
            return disabled.Count > 0 && disabled.Contains("prof." + nodeId + (k == 1 ? ".b" : ".a"));
        }

        static readonly Dictionary<string, ConfigEntry<bool>> switches =
            new Dictionary<string, ConfigEntry<bool>>(StringComparer.Ordinal);
        /// <summary>
        /// Case-insensitive and reused across calls; Off clears and refills it rather than
        /// allocating a new set.
        /// </summary>
        static readonly HashSet<string> off = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>True when anything is restricted: a mastery switch turned off or a disabled talent.</summary>
        public static bool Any
        {
            get
            {
                // A non-empty talent list counts as a restriction, and so does any switch whose
                // value is false.
                if (Off().Count > 0) return true;
                foreach (var master in switches) if (!master.Value.Value) return true;
                return false;
            }
        }
    }
}
