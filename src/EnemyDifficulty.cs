/*
 * Scales wild creatures' health, damage, armour and resistance penetration by a per-stage ladder:
 * a Profile built from six rows by eight stages of config entries. A creature's stage comes from
 * its prefab name, followed through donor links, or else from the biome at its position. A
 * defeated stage boss can pull it partway to the next stage by distance. Desired multiplies that
 * stage part with global, preset, rarity, tame and other factors. Ensure and the SetMaxHealth
 * patches write the result into max health and store the factor on the ZDO, so the next rescale
 * divides it out first. A client uses only the profile the server sends over routed RPCs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Selnotix.Api;

namespace PassiveTree
{
    /// <summary>
    ///     Biome ladder: every wild creature gets a stage from its home biome and its health,
    ///     damage and armour penetration climb with it. The host's ladder is authoritative and
    ///     is sent to every client.
    /// </summary>
    public static partial class EnemyDifficulty
    {
        /// <summary>
        /// Stage count. Every ladder row, the Stage enum values 0–7 and the profile string layout
        /// depend on it, so changing it changes the 1 + 6 × Stages field count that TryParse
        /// expects from the host.
        /// </summary>
        public const int Stages = 8;
        /// <summary>
        /// Ladder rows in order: health, damage, boss health, boss damage, flat armour penetration,
        /// resistance penetration. Rows 4 and 5 use their own ranges and a neutral value of 0
        /// instead of 1.
        /// </summary>
        private const int Rows = 6;
        private const float MinLadder = 0.5f;
        /// <summary>
        /// Upper bound for flat armour penetration, shared by the config range, the preset writers
        /// and TryParse, so any value the host can set also passes the client's parse.
        /// </summary>
        private const float MaxArmorPen = 500f;

        /// <summary>
        /// Profile used by the server or a game with no network; Refresh rebuilds it from the
        /// config entries and replaces the whole object rather than editing it.
        /// </summary>
        private static Profile local = Defaults();
        /// <summary>
        /// Profile received from the server. It stays null on a client until a reply parses, and
        /// while it is null Current is null, Ensure does nothing and StagePart returns 1.
        /// </summary>
        private static Profile remote;
        /// <summary>
        /// Ladder switch; together with SystemOn it decides Profile.Enabled. While it is null
        /// Refresh returns before building a profile, so Bind must run before any profile exists.
        /// </summary>
        private static ConfigEntry<bool> enabled;

        /// <summary>Put the stage ladder back to the chosen preset. One button.</summary>
        public static ConfigEntry<bool> ResetToPreset;

        /// <summary>
        ///     The whole difficulty system, one switch: the ladder, the rarity, every modifier,
        ///     the loot, the light and the name. Off and a creature is vanilla; the two switches
        ///     below stop deciding anything.
        /// </summary>
        private static ConfigEntry<bool> whole;
        /// <summary>
        /// Last seen values of the master switch and the rarity state; RefreshProfile rescans world
        /// creatures only when one of them differs, so repeated setting events cost little.
        /// </summary>
        private static bool lastSystemOn = true;
        private static bool lastRarityOn = true;

        /// <summary>
        /// LadderScale, HealthScale and DamageScale are read live by Soften; each is null before
        /// Bind and then counts as 1.
        /// </summary>
        public static ConfigEntry<float> LadderScale;
        public static ConfigEntry<float> HealthScale;
        public static ConfigEntry<float> DamageScale;
        public static ConfigEntry<float> GlobalOffense;
        public static ConfigEntry<float> GlobalDefense;
        /// <summary>How much of a tamed creature's strength it keeps; the rest is the tame's.</summary>
        public static ConfigEntry<float> TamedShare;
        /// <summary>The preset's flat multipliers on enemy health and damage (x2 on Absolute Evil).</summary>
        public static ConfigEntry<float> PresetHealth, PresetDamage;

        /// <summary>
        /// Jagged 6 × 8 table indexed [row][stage]. Bind fills every cell, and Refresh reads a
        /// still-null cell as 1 for the multiplier rows and 0 for the penetration rows.
        /// </summary>
        private static readonly ConfigEntry<float>[][] entries =
            new ConfigEntry<float>[Rows][]
            {
                new ConfigEntry<float>[Stages], new ConfigEntry<float>[Stages],
                new ConfigEntry<float>[Stages], new ConfigEntry<float>[Stages],
                new ConfigEntry<float>[Stages], new ConfigEntry<float>[Stages]
            };

        /// <summary>
        /// Five rows compared with the first five ladder rows by MoveLadder; an entry still equal
        /// to its value here (the penetration row scaled by the given factor) is moved to the
        /// current default.
        /// </summary>
        public static readonly float[][] Pre1108 = new float[][]
        {
            new float[] { 1.0f, 1.2f, 1.35f, 2.052f, 2.88f, 3.0f, 3.5f, 4.0f },
            new float[] { 1.0f, 1.05f, 0.99f, 1.35f, 1.4f, 1.7f, 2.0f, 2.3f },
            new float[] { 1.65f, 1.8f, 2.25f, 2.85f, 3.6f, 4.5f, 5.25f, 6.0f },
            new float[] { 1.025f, 1.05f, 1.1f, 1.25f, 1.4f, 1.7f, 2.0f, 2.3f },
            new float[] { 0f, 8f, 15f, 25f, 35f, 50f, 70f, 90f }
        };

        /// <summary>
        /// Eight per-stage values each, laid out like the Health and Damage rows that MoveDefault
        /// compares against its was argument.
        /// </summary>
        public static readonly float[] PreT1698Health = { 1f, 1.2f, 1.5f, 1.9f, 2.4f, 3f, 3.5f, 4f };
        public static readonly float[] PreT1698Damage = { 1f, 1.05f, 1.1f, 1.25f, 1.4f, 1.7f, 2f, 2.3f };

        /// <summary>
        /// Config section for every setting bound here, so keys such as "Swamp health multiplier"
        /// all live under it.
        /// </summary>
        public const string Section = "7. Enemy difficulty";

        public static ConfigEntry<bool> StepAfterBoss;
        /// <summary>
        /// ZDO integer key read by MinionStageOf; a stored stage above the creature's home stage
        /// replaces it.
        /// </summary>
        public const string MinionStageKey = "pt.minion.stage";
        public const string QaBaseKey = "PT_QAAilmentBase";
        /// <summary>
        /// ZDO float key read first by KillXpHealth; a non-negative finite value there is used
        /// instead of the prefab health.
        /// </summary>
        public const string KillHealthKey = "PT_KillBaseHealth";

        public static Profile Defaults()
        {
            // Default ladder, row by row in the same order as entries. Stages 0–3 equal the
            // Pre1108 rows exactly, so MoveLadder only changes stages 4–7; for example Plains
            // health moves from 2.88 to 3.28 and Plains armour penetration from 35 to 46.
            return new Profile(true,
                               new[] { 1.0f, 1.2f, 1.35f, 2.052f, 3.28f, 5.25f, 8.40f, 13.45f },
                               new[] { 1.0f, 1.05f, 0.99f, 1.35f, 1.82f, 2.46f, 3.32f, 4.48f },
                               new[] { 1.65f, 1.8f, 2.25f, 2.85f, 4.92f, 7.88f, 12.60f, 20.18f },
                               new[] { 1.025f, 1.05f, 1.1f, 1.25f, 1.82f, 2.46f, 3.32f, 4.48f },
                               new[] { 0f, 8f, 15f, 25f, 46f, 72f, 116f, 175f },
                               new[] { 0f, 0f, 0f, 0.05f, 0.10f, 0.15f, 0.20f, 0.25f });
        }

        public static void UsePreset() { }

        public static void UseCustom()
        {
        }

        public static ConfigEntry<bool> SystemEnabled => whole;

        /// <summary>
        /// An unbound switch counts as on, so code that runs before Bind sees the system enabled.
        /// </summary>
        public static bool SystemOn => whole == null || whole.Value;

        public static void Bind(ConfigFile config)
        {
            // The master switch is bound first and the two snapshots below are taken before any
            // handler is attached, so the first change is measured against the value loaded from
            // the config file.
            whole = RuntimeSettings.Bind(config,
                                      Section,
                                      "Difficulty system",
                                      true,
                                      new ConfigDescription(
                                          "ONE SWITCH for everything this mod does to creatures: the "
                                          + "biome ladder, rarity, all modifiers, the extra loot, "
                                          + "the glow and the name over the health bar. "
                                          + "Off means vanilla creatures, and the two switches "
                                          + "below stop mattering. Host settings are authoritative.\n"
                                          + "ОДНА ГАЛОЧКА на всё, что аддон делает с существами: лестница "
                                          + "биомов, редкость, все модификаторы, добыча, свечение и имя "
                                          + "над полосой. Выключено - существа ванильные, и два выключателя "
                                          + "ниже уже ничего не решают. Настройки задаёт хост."));
            lastSystemOn = SystemOn;
            lastRarityOn = CreatureRarity.Working;
            // A master switch change rebuilds the profile and, through RefreshProfile, resweeps
            // loaded creatures, so rarity and health follow at once instead of waiting for the
            // Tick sweep.
            whole.SettingChanged += (_, _) =>
                                    {
                                        RefreshProfile();
                                    };
            enabled =
                RuntimeSettings.Bind(config,
                                  Section,
                                  "Enabled",
                                  true,
                                  new ConfigDescription(
                                      "MASTER SWITCH for the biome ladder: creatures get "
                                      + "progressively stronger from the Swamp onward. Off leaves "
                                      + "every creature at its vanilla health and damage. Neutral "
                                      + "animals, dvergr and anything you summon are unchanged "
                                      + "either way; tamed beasts keep a share of the strength "
                                      + "they had in the wild (Tamed creature strength); a "
                                      + "hostile creature the mod does not know by name takes "
                                      + "the stage of the biome it stands in, including one "
                                      + "added by another mod. Rarity is a separate switch. Host "
                                      + "settings are authoritative.\nГЛАВНЫЙ ВЫКЛЮЧАТЕЛЬ лестницы "
                                      + "биомов: существа крепнут начиная с болот. Выключено - у все"
                                      + "х ванильное здоровье и урон. Мирные звери, дверги и всё, что"
                                      + " призывает игрок, не меняются в любом случае; приручённые "
                                      + "сохраняют долю силы, какая была у дикого "
                                      + "(«Tamed creature strength»); враждебное существо, "
                                      + "которого мод не знает по имени, берёт ступень биома, в котором"
                                      + " стоит, - в том числе из чужого мода. Редкость выключается "
                                      + "отдельно. Настройки задаёт хост."));
            // Unlike the master switch, the ladder switch only rebuilds the profile; creatures
            // pick up the new factor on the next Tick sweep, Ensure call or SetMaxHealth.
            enabled.SettingChanged += (_, _) => Refresh();
            // Read through BossStep, which treats the setting as on while it is unbound.
            StepAfterBoss = RuntimeSettings.Bind(config, Section, "Biome steps up after its boss", true,
                new ConfigDescription(
                    "Once a biome's boss has fallen, its creatures move towards the next rung of the "
                    + "ladder: a quarter of the step near the world centre, most of it at the biome's "
                    + "far edge. Never for the boss itself.\n"
                    + "Когда босс биома убит, его существа подтягиваются к следующей ступени лестницы: у "
                    + "середины мира на четверть шага, у дальнего края биома - почти на весь. На самого "
                    + "босса не действует.",
                    null,
                    new ConfigurationManagerAttributes
                    { Category = DifficultyPreset.MainCategory, Order = 980, IsAdvanced = false }));
            ResetToPreset = RuntimeSettings.Bind(config,
                                              Section,
                                              "Reset to the preset",
                                              false,
                                              new ConfigDescription(
                                                  "Put every difficulty and rarity setting back to the "
                                                  + "values of the chosen preset.\nВернуть все настройки "
                                                  + "сложности и редкости к значениям выбранного пресета.",
                                                  null,
                                                  new ConfigurationManagerAttributes
                                                  {
                                                      Category = DifficultyPreset.MainCategory,
                                                      DispName = L.Id("config.reset_difficulty", "Reset to the preset"),
                                                      Order = 999,
                                                      IsAdvanced = false
                                                  }));
            // Works as a one-shot button: a true value lays the preset, rebuilds the profile, then
            // writes false back, which raises this handler again and returns at the first check.
            ResetToPreset.SettingChanged += (_, _) =>
                                            {
                                                if (!ResetToPreset.Value)
                                                {
                                                    return;
                                                }

                                                DifficultyPreset.Lay();
                                                Refresh();
                                                ResetToPreset.Value = false;
                                            };
            // The three scales feed Soften. Their handlers below only invalidate CreatureLevels,
            // so health already written picks up a change on the next Ensure.
            LadderScale = RuntimeSettings.Bind(config,
                                            Section,
                                            "Difficulty ladder scale",
                                            1f,
                                            new ConfigDescription(
                                                "Stretches the whole biome ladder at once. 0 leaves "
                                                + "vanilla numbers everywhere, 1 is the ladder as "
                                                + "written, 2 is twice as steep.\n"
                                                + "Растягивает всю лестницу биомов разом. 0 - "
                                                + "ванильные числа везде, 1 - лестница как есть, 2 "
                                                + "- вдвое круче.",
                                                new AcceptableValueRange<float>(0f, 3f)));
            // GlobalOffense and GlobalDefense reach creatures through GlobalFactor, and only
            // ladder or tame-scaled creatures; HazardFactor uses the offense value alone with the
            // world damage rate.
            GlobalOffense = RuntimeSettings.Bind(config, Section, "Global enemy offense", 1f, new ConfigDescription(
                "Additional multiplier for enemy damage, armour penetration and resistance penetration. "
                + "Applied after the preset; zero penetration remains zero. Tamed creatures keep it for "
                + "their damage. Presets do not reset this value.", new AcceptableValueRange<float>(.1f, 5f)));
            GlobalDefense = RuntimeSettings.Bind(config, Section, "Global enemy defense", 1f, new ConfigDescription(
                "Additional multiplier for enemy maximum health and existing body armour. Applied after the "
                + "preset; zero armour remains zero. Tamed creatures keep it. Presets do not reset this "
                + "value.", new AcceptableValueRange<float>(.1f, 5f)));
            // Read by TameShareOf, which clamps it again to 0.1..1 and uses 1 while the entry is
            // unbound.
            TamedShare = RuntimeSettings.Bind(config, Section, "Tamed creature strength", 0.5f,
                new ConfigDescription(
                    "Share of its wild strength a creature keeps once tamed: health and damage, with biome "
                    + "stage, difficulty and stars all counted. 0.5 = half of the wild creature. Host "
                    + "settings are authoritative.\n"
                    + "Доля силы дикого зверя, которую он сохраняет после приручения: здоровье и урон, со "
                    + "ступенью биома, сложностью и звёздами. 0.5 - половина дикого. Настройки задаёт хост.",
                    new AcceptableValueRange<float>(.1f, 1f)));
            // Multiplied into GlobalFactor through PresetMultiplier, so they stack with the Global
            // enemy settings; for example defense 1.5 and preset health 2 give 3 on a ladder
            // creature's health.
            PresetHealth = RuntimeSettings.Bind(config, Section, "Preset enemy health", 1f,
                new ConfigDescription("Flat multiplier on the health of every ladder enemy, written by the difficulty preset.",
                    new AcceptableValueRange<float>(.1f, 5f)));
            PresetDamage = RuntimeSettings.Bind(config, Section, "Preset enemy damage", 1f,
                new ConfigDescription("Flat multiplier on the damage of every ladder enemy, written by the difficulty preset.",
                    new AcceptableValueRange<float>(.1f, 5f)));
            // The range starts at 0 so every biome can collapse to vanilla: Soften turns factor f
            // into 1 + (f - 1) × ladder scale × this scale, so 1.35 at scale 0 becomes 1.
            HealthScale = RuntimeSettings.Bind(config,
                                            Section,
                                            "Enemy health scale",
                                            1f,
                                            new ConfigDescription(
                                                "Stretches how much health each biome adds over the Meadows, "
                                                + "on top of the ladder scale: the part of a biome's health "
                                                + "multiplier above 1 is multiplied by this (x1.35 in the Swamp "
                                                + "becomes x1.7 at 2). It has no effect in the Meadows, where "
                                                + "the multiplier is 1. For one multiplier on all enemy health "
                                                + "use Global enemy defense (Enemy defense in the mod's "
                                                + "settings window). 0 leaves vanilla health everywhere.\n"
                                                + "Растягивает, сколько здоровья каждый биом добавляет сверх "
                                                + "лугов, поверх общей растяжки: часть множителя здоровья биома "
                                                + "сверх 1 умножается на это число (x1.35 на болотах при 2 "
                                                + "становится x1.7). На лугах, где множитель 1, не действует. "
                                                + "Один множитель на всё здоровье врагов - «Global enemy "
                                                + "defense» («Защита врагов» в окне настроек мода). 0 - "
                                                + "ванильное здоровье везде.",
                                                new AcceptableValueRange<float>(0f, 3f),
                                                new object[]
                                                {
                                                    new ConfigurationManagerAttributes
                                                    {
                                                        DispName = L.Id("config.biome_health_growth", "Biome health growth"),
                                                        Description = L.Id(
                                                            "config.biome_health_growth.desc",
                                                            "Stretches how much health each biome adds over the Meadows, "
                                                            + "on top of the ladder scale: the part of a biome's health "
                                                            + "multiplier above 1 is multiplied by this (x1.35 in the Swamp "
                                                            + "becomes x1.7 at 2). It has no effect in the Meadows, where "
                                                            + "the multiplier is 1. For one multiplier on all enemy health "
                                                            + "use Global enemy defense (Enemy defense in the mod's "
                                                            + "settings window). 0 leaves vanilla health everywhere.")
                                                    }
                                                }));
            DamageScale = RuntimeSettings.Bind(config,
                                            Section,
                                            "Enemy damage scale",
                                            1f,
                                            new ConfigDescription(
                                                "Stretches how much damage each biome adds over the "
                                                + "Meadows, on top of the ladder scale: the part of "
                                                + "a biome's damage multiplier above 1 is "
                                                + "multiplied by this (x1.35 in the Mountains "
                                                + "becomes x1.7 at 2). It has no effect in the "
                                                + "Meadows, where the multiplier is 1. For one "
                                                + "multiplier on all enemy damage use Global "
                                                + "enemy offense (Enemy offense in the mod's "
                                                + "settings window). 0 leaves vanilla damage everywhere.\n"
                                                + "Растягивает, сколько урона "
                                                + "каждый биом добавляет сверх лугов, поверх "
                                                + "общей растяжки: часть множителя урона биома "
                                                + "сверх 1 умножается на это число (x1.35 в горах "
                                                + "при 2 становится x1.7). На лугах, где множитель 1, "
                                                + "не действует. Один множитель на весь урон врагов - "
                                                + "«Global enemy offense» («Атака врагов» в окне "
                                                + "настроек мода). 0 - ванильный урон везде.",
                                                new AcceptableValueRange<float>(0f, 3f),
                                                new object[]
                                                {
                                                    new ConfigurationManagerAttributes
                                                    {
                                                        DispName = L.Id("config.biome_damage_growth", "Biome damage growth"),
                                                        Description = L.Id(
                                                            "config.biome_damage_growth.desc",
                                                            "Stretches how much damage each biome adds over the "
                                                            + "Meadows, on top of the ladder scale: the part of "
                                                            + "a biome's damage multiplier above 1 is "
                                                            + "multiplied by this (x1.35 in the Mountains "
                                                            + "becomes x1.7 at 2). It has no effect in the "
                                                            + "Meadows, where the multiplier is 1. For one "
                                                            + "multiplier on all enemy damage use Global "
                                                            + "enemy offense (Enemy offense in the mod's "
                                                            + "settings window). 0 leaves vanilla damage everywhere.")
                                                    }
                                                }));
            // Scale changes do not rebuild the profile, since Soften reads these entries live;
            // only cached CreatureLevels results are dropped.
            foreach (ConfigEntry<float> scale in new[] { LadderScale, HealthScale, DamageScale })
            {
                scale.SettingChanged += (_, _) => CreatureLevels.Invalidate();
            }

            VanillaCombat.Bind(config);

            // Per-row default arrays in the same order as entries, so defaults[k][s] is the
            // initial value of entries[k][s].
            Profile def = Defaults();
            float[][] defaults =
            {
                def.Health, def.Damage, def.BossHealth, def.BossDamage, def.ArmorPen, def.ResistPen
            };
            // Key prefix per stage index; combined with kindNames they give keys such as "Swamp
            // health multiplier" or "DeepNorth resist penetration".
            string[] stageNames =
            {
                "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "DeepNorth"
            };
            string[] kindNames =
            {
                "health multiplier", "damage multiplier", "boss health multiplier",
                "boss damage multiplier", "flat armor penetration", "resist penetration"
            };
            // Binds 6 × 8 = 48 entries, each raising Refresh on change, so the profile and the
            // host's broadcast follow any single edit.
            for (int k = 0; k < Rows; k++)
            {
                for (int s = 0; s < Stages; s++)
                {
                    // Even rows (0 health, 2 boss health) get the wider 0.5–50 range; odd rows
                    // (damage, boss damage) stop at 20.
                    bool healthKind = k % 2 == 0;
                    string hint = k < 4
                                      ? "Additional multiplier on top of native stars and world/co-op "
                                        + "settings. Creature stage follows its prefab; bosses have "
                                        + "separate values. No extra kill XP from this health increase.\n"
                                        + "Дополнительный множитель поверх нативных звёзд, настроек мира "
                                        + "и кооператива. Этап определяется видом существа, боссы "
                                        + "настраиваются отдельно. Дополнительное здоровье не "
                                        + "увеличивает опыт за убийство."
                                      : k == 4
                                          ? "Armour points these creatures ignore, flat: 50 means the "
                                          + "player's armour counts as 50 lower for their hits, never "
                                          + "below zero.\nСколько единиц брони цели эти существа не "
                                          + "замечают: 50 значит, что для их ударов броня игрока на 50 "
                                          + "меньше, но не ниже нуля."
                                          : "Resistance points these creatures ignore (0.1 = 10 "
                                          + "percentage points off fire, frost, poison and lightning "
                                          + "resistance from the tree). Below zero the element hurts "
                                          + "more.\nСколько пунктов сопротивления эти существа не "
                                          + "замечают (0.1 = минус 10 процентных пунктов от "
                                          + "сопротивления огню, льду, яду и молнии из дерева). "
                                          + "Ниже нуля стихия бьёт сильнее.";
                    // These are the same limits TryParse enforces on the host's profile: rows 0–3
                    // from 0.5, row 4 from 0 to MaxArmorPen, row 5 from 0 to 0.75.
                    AcceptableValueRange<float> range = k < 4
                                                            ? new AcceptableValueRange<float>(0.5f,
                                                                   healthKind ? 50f : 20f)
                                                            : k == 4
                                                                ? new AcceptableValueRange<float>(0f,
                                                                      MaxArmorPen)
                                                                : new AcceptableValueRange<float>(0f, 0.75f);
                    entries[k][s] = RuntimeSettings.Bind(config, Section, stageNames[s] + " " + kindNames[k],
                        defaults[k][s], new ConfigDescription(hint, range));
                    entries[k][s].SettingChanged += (_, _) => Refresh();
                }
            }

            // First profile build, now that enabled and all 48 entries are bound.
            Refresh();
        }

        /// <summary>
        /// A vanilla preset turns both switches off. Multiplier rows return to their defaults and
        /// the penetration rows become default × penetration, capped; for example Ashlands armour
        /// 116 × 5 = 580 is stored as 500.
        /// </summary>
        public static void ApplyPresetDefaults(bool vanilla, float penetration)
        {
            if (whole != null)
            {
                whole.Value = !vanilla;
            }

            if (enabled != null)
            {
                enabled.Value = !vanilla;
            }

            Profile def = Defaults();
            float[][] defaults =
                { def.Health, def.Damage, def.BossHealth, def.BossDamage, def.ArmorPen, def.ResistPen };
            for (int k = 0; k < Rows; k++)
            for (int s = 0; s < Stages; s++)
            {
                var entry = entries[k][s];
                if (entry != null)
                {
                    // Rows 0–3 ignore penetration; row 4 caps at MaxArmorPen and row 5 at 0.75,
                    // the same bounds the config ranges and TryParse use.
                    entry.Value = k < 4 ? defaults[k][s] : Mathf.Min(k == 4 ? MaxArmorPen : 0.75f, defaults[k][s] * penetration);
                }
            }

            // One Refresh after all writes; each entry write above also raises Refresh through its
            // own handler unless a batch is being applied.
            Refresh();
        }

        /// <summary>
        ///     Moves every entry that still holds its pre-1.1.8 default (armour penetration scaled
        ///     by the given factor) onto the current default; chosen values stay.
        /// </summary>
        public static void MoveLadder(float penetration)
        {
            // Only the first five rows are checked, because Pre1108 has no resistance row;
            // resistance penetration values are left as they are.
            Profile def = Defaults();
            float[][] defaults = { def.Health, def.Damage, def.BossHealth, def.BossDamage, def.ArmorPen };
            for (int k = 0; k < 5; k++)
            for (int s = 0; s < Stages; s++)
            {
                var entry = entries[k][s];
                if (entry == null)
                {
                    continue;
                }

                float scale = k == 4 ? penetration : 1f;
                // The tolerance grows with the value. At 90 it is 0.0905, so a stored 90.05 still
                // counts as untouched. With penetration 2, DeepNorth armour matches 90 × 2 = 180
                // and becomes min(500, 175 × 2) = 350.
                if (Mathf.Abs(entry.Value - Pre1108[k][s] * scale) < 0.0005f + 0.001f * entry.Value)
                {
                    entry.Value = Mathf.Min(MaxArmorPen, defaults[k][s] * scale);
                }
            }

            Refresh();
        }

        // Puts one factor kind back to a new default; what still holds the OLD
        // default moves, anything the player chose stays.
        public static void MoveDefault(bool health, float[] was)
        {
            Profile def = Defaults();
            var now = health ? def.Health : def.Damage;
            int row = health ? 0 : 1;
            for (int s = 0; s < Stages; s++)
            {
                var entry = entries[row][s];
                // A stage moves only when its entry still equals was within 0.0005 and the new
                // default really differs, so a value the player chose, or a stage equal in both
                // tables, is left alone.
                if (entry != null && Mathf.Abs(entry.Value - was[s]) < 0.0005f && Mathf.Abs(now[s] - was[s]) >= 0.0005f)
                {
                    entry.Value = now[s];
                }
            }

            Refresh();
        }

        /// <summary>
        /// Rewrites the armour penetration row from the defaults times penetration, capped at
        /// MaxArmorPen; unlike MoveLadder it also overwrites values the player chose.
        /// </summary>
        public static void LayArmorPen(float penetration)
        {
            Profile def = Defaults();
            for (int s = 0; s < Stages; s++)
            if (entries[4][s] != null)
            {
                entries[4][s].Value = Mathf.Min(MaxArmorPen, def.ArmorPen[s] * penetration);
            }

            Refresh();
        }

        /// <summary>
        /// Looks up the donor-resolved prefab name; only listed bosses get more than 1, and
        /// StagePart multiplies this in only for bosses while the profile is enabled.
        /// </summary>
        public static float BossHealthFactor(string prefab)
        {
            prefab = DonorOf(prefab);
            return prefab != null && bossHealth.TryGetValue(prefab, out float f) ? f : 1f;
        }

        /// <summary>
        /// For a few donor-resolved species the stage value is replaced by a fixed factor, not
        /// multiplied by it; any other name returns fallback. Callers still pass the result through
        /// Soften.
        /// </summary>
        public static float CreatureHealthFactor(string prefab, float fallback)
        {
            prefab = DonorOf(prefab);
            switch (prefab)
            {
                case "Draugr":
                case "Draugr_Ranged":
                    return 3.6f;
                case "Wolf":
                    return 6.0f;
                default: return fallback;
            }
        }

        /// <summary>
        /// Records that clone takes its stage and health factors from donor. Empty names and
        /// self-links are ignored, and a later call for the same clone overwrites the earlier
        /// donor.
        /// </summary>
        public static void Kin(string clone, string donor)
        {
            if (!string.IsNullOrEmpty(clone) && !string.IsNullOrEmpty(donor) && clone != donor)
            {
                donors[clone] = donor;
            }
        }

        public static string DonorOf(string prefab)
        {
            if (prefab == null)
            {
                return null;
            }

            // Strips the spawned-instance suffix, then follows donor links at most four times; a
            // chain A→B→C resolves A to C, and a cycle stops after four hops instead of looping.
            string key = prefab.Replace("(Clone)", "");
            for (int guard = 0; guard < 4 && donors.TryGetValue(key, out string donor); guard++)
            {
                key = donor;
            }

            return key;
        }

        /// <summary>
        /// Rebuilds the profile, then rescans creatures only when the master switch or the rarity
        /// state differs from the last sweep. While a batch is being applied, neither the profile
        /// rebuild nor the rescan happens here.
        /// </summary>
        public static void RefreshProfile()
        {
            Refresh();
            if (RuntimeSettings.ApplyingBatch)
            {
                return;
            }

            bool systemOn = SystemOn;
            bool rarityOn = CreatureRarity.Working;
            if (systemOn == lastSystemOn && rarityOn == lastRarityOn)
            {
                return;
            }

            lastSystemOn = systemOn;
            lastRarityOn = rarityOn;
            RefreshWorldCreatures(systemOn);
        }

        /// <summary>
        /// Rarity-only rescan. Unlike RefreshProfile it does not compare with the last state and
        /// does not rebuild the profile.
        /// </summary>
        public static void RefreshRarity()
        {
            if (RuntimeSettings.ApplyingBatch)
            {
                return;
            }

            RefreshWorldCreatures(SystemOn);
        }

        /// <summary>
        /// On the owner, rarity is removed or synced before Ensure, so the health factor already
        /// includes the rolled rarity, and Born runs after it. Every peer then refreshes modifiers
        /// and the rarity look of each creature.
        /// </summary>
        private static void RefreshWorldCreatures(bool enabledNow)
        {
            RarityLook.RefreshAll();
            bool rarity = enabledNow && CreatureRarity.Working;
            List<Character> all = Character.GetAllCharacters();
            if (all == null)
            {
                return;
            }

            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.IsPlayer())
                {
                    continue;
                }

                if (Owner(c))
                {
                    if (!rarity)
                    {
                        RuneWard.RemoveRarity(c);
                    }

                    if (rarity)
                    {
                        RarityRoll.Sync(c);
                    }

                    Ensure(c);
                    if (rarity)
                    {
                        RarityMods.Born(c);
                    }
                }

                RarityMods.Refresh(c);
                RarityLook.Ensure(c)?.Refresh();
            }

            // Pushes the periodic Tick sweep five seconds out, since every creature was just
            // processed.
            nextSweep = Time.time + 5f;
        }

        /// <summary>
        /// CreatureLevels caches are dropped on every call, even when the profile itself is not
        /// rebuilt below.
        /// </summary>
        private static void Refresh()
        {
            CreatureLevels.Invalidate();
            if (enabled == null || RuntimeSettings.ApplyingBatch)
            {
                return;
            }

            var a = new float[6][];
            for (int k = 0; k < 6; k++)
            {
                a[k] = new float[8];
                for (int s = 0; s < 8; s++)
                {
                    // A null cell falls back to 1 for multiplier rows and 0 for penetration rows,
                    // the same neutral values TryParse fills for stages a shorter profile omits.
                    a[k][s] = entries[k][s]?.Value ?? (k < 4 ? 1 : 0);
                }
            }

            // The host sends the fresh profile to target 0L, the routed RPC id for everybody, so
            // connected clients replace their remote copy without asking again; a client never
            // sends from here.
            local = new Profile(SystemOn && enabled.Value, a[0], a[1], a[2], a[3], a[4], a[5]);
            if (sessionActive && ZNet.instance != null && ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, ApplyRpc, Serialize(local));
            }
        }

        /// <summary>
        /// A server or a game with no network uses local; a client uses remote, which is null until
        /// the server's reply parses.
        /// </summary>
        private static Profile Current => ZNet.instance != null && !ZNet.instance.IsServer() ? remote : local;

        const string ApplyRpc = "PassiveTree_EnemyProfileApply";
        const string RequestRpc = "PassiveTree_EnemyProfileRequest";
        /// <summary>
        /// ZDO key holding the factor last written into max health; rescaling divides by it, and a
        /// missing value reads as 1.
        /// </summary>
        const string HealthKey = "PT_EnemyHealthFactor";
        /// <summary>
        /// RPC instance the handlers were registered on; a new instance in a later session
        /// registers again.
        /// </summary>
        static ZRoutedRpc registeredRpc;
        /// <summary>
        /// Earliest Time.time for the next request; Request sets it five seconds ahead so the
        /// per-frame retry does not flood the server.
        /// </summary>
        static float requestAt;
        static bool sessionActive;
        /// <summary>
        /// Set after the first rejected profile so the warning is logged only the first time.
        /// </summary>
        static bool toldBadProfile;

        /// <summary>
        /// Writes "1" or "0", then 48 floats row by row in round-trip format and invariant culture,
        /// joined by commas; the default profile starts "1,1,1.2,1.35,2.052".
        /// </summary>
        public static string Serialize(Profile p)
        {
            var values = new List<string> { p.Enabled ? "1" : "0" };
            foreach (float[] row in new[] { p.Health, p.Damage, p.BossHealth, p.BossDamage, p.ArmorPen, p.ResistPen })
            foreach (float f in row)
            {
                values.Add(f.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            }

            return string.Join(",", values.ToArray());
        }

        /// <summary>
        /// Rejects empty text and text over 768 characters, then picks a layout by field count and
        /// always fills a full six-row, eight-stage profile.
        /// </summary>
        public static bool TryParse(string text, out Profile p)
        {
            p = null;
            if (string.IsNullOrEmpty(text) || text.Length > 768)
            {
                return false;
            }

            string[] parts = text.Split(',');
            // Stage index lists for the shorter layouts: full7 leaves out stage 1, compact6 leaves
            // out stages 1 and 7, and previous5 keeps only stages 2–6. The ladder list covers all
            // eight.
            int[] full7 = { 0, 2, 3, 4, 5, 6, 7 };
            int[] compact6 = { 0, 2, 3, 4, 5, 6 };
            int[] previous5 = { 2, 3, 4, 5, 6 };
            int[] ladder = { 0, 1, 2, 3, 4, 5, 6, 7 };
            int rows;
            int[] indexes;
            // Field counts: 49 is the full layout, 43 and 37 are six-row layouts, and 33, 29, 25
            // and 21 are four-row ones. Four-row layouts carry no penetration, so those rows stay
            // 0.
            switch (parts.Length)
            {
                case 1 + 6 * Stages: rows = 6; indexes = ladder; break;
                case 1 + 6 * 7: rows = 6; indexes = full7; break;
                case 1 + 6 * 6: rows = 6; indexes = compact6; break;
                case 1 + 4 * Stages: rows = 4; indexes = ladder; break;
                case 1 + 4 * 7: rows = 4; indexes = full7; break;
                case 1 + 4 * 6:
                    rows = 4;
                    indexes = compact6;
                    break;
                case 1 + 4 * 5:
                    rows = 4;
                    indexes = previous5;
                    break;
                default: return false;
            }

            // The first field must be exactly "0" or "1"; any other flag text rejects the profile.
            if (rows == 0 || parts[0] != "0" && parts[0] != "1")
            {
                return false;
            }

            var v = new float[6][];
            for (int k = 0; k < 6; k++)
            {
                // Every row starts at its neutral value, 1 for multipliers and 0 for penetration,
                // so stages or rows the layout omits stay neutral.
                v[k] = new float[Stages];
                for (int s = 0; s < Stages; s++)
                {
                    v[k][s] = k < 4 ? 1 : 0;
                }

                if (k >= rows)
                {
                    continue;
                }

                for (int i = 0; i < indexes.Length; i++)
                {
                    // Row k's values follow the flag at 1 + k × count + i. With 43 fields, row 2's
                    // third value is field 1 + 14 + 2 = 17 and goes to stage indexes[2] = 3.
                    if (!float.TryParse(parts[1 + k * indexes.Length + i],
                                        System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture,
                                        out float f) || float.IsNaN(f) || float.IsInfinity(f))
                    {
                        return false;
                    }

                    // Applies the same bounds as the config ranges; one non-finite or out-of-range
                    // value rejects the whole profile instead of being clamped.
                    if (k < 4 ? f < .5f || f > (k % 2 == 0 ? 50 : 20) :
                        k == 4 ? f < 0f || f > MaxArmorPen : f < 0f || f > .75f)
                    {
                        return false;
                    }

                    v[k][indexes[i]] = f;
                }
            }

            p = new Profile(parts[0] == "1", v[0], v[1], v[2], v[3], v[4], v[5]);
            return true;
        }

        /// <summary>
        /// True only when a server id is known (nonzero) and the sender is that id.
        /// </summary>
        public static bool TrustedSender(long sender, long server) => server != 0L && sender == server;

        /// <summary>
        /// Registers both handlers once per RPC instance and only during a session; a second call
        /// on the same instance stops at the registeredRpc comparison.
        /// </summary>
        static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (!sessionActive || rpc == null || rpc == registeredRpc)
            {
                return;
            }

            rpc.Register<string>(RequestRpc, OnRequest);
            rpc.Register<string>(ApplyRpc, OnApply);
            registeredRpc = rpc;
        }

        /// <summary>
        /// Runs only on the server and replies to the asking peer alone with the current local
        /// profile.
        /// </summary>
        static void OnRequest(long sender, string _)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ApplyRpc, Serialize(local));
        }

        /// <summary>
        /// A client accepts only a message whose sender is the server peer. Text that fails
        /// TryParse leaves remote unchanged, so a client that never got a valid profile keeps
        /// Current null.
        /// </summary>
        static void OnApply(long sender, string text)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null ||
                !TrustedSender(sender, ZRoutedRpc.instance.GetServerPeerID()))
            {
                return;
            }

            if (!TryParse(text, out Profile incoming))
            {
                if (!toldBadProfile)
                {
                    toldBadProfile = true;
                    Plugin.Log?.LogWarning("[Difficulty] the host's difficulty profile was rejected, the biome ladder stays off on this client: " + text);
                }

                return;
            }

            remote = incoming;
            // New factors reach creatures through the invalidated CreatureLevels caches and the
            // next Ensure, which rebases the health already written.
            CreatureLevels.Invalidate();
        }

        /// <summary>
        /// Asks the server for its profile at most once every five seconds and only while this
        /// client has none; registration is tried first so the reply has a handler.
        /// </summary>
        static void Request()
        {
            if (!sessionActive)
            {
                return;
            }

            Register();
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null ||
                remote != null || Time.time < requestAt)
            {
                return;
            }

            long server = ZRoutedRpc.instance.GetServerPeerID();
            if (server == 0L)
            {
                return;
            }

            requestAt = Time.time + 5f;
            ZRoutedRpc.instance.InvokeRoutedRPC(server, RequestRpc, "");
        }

        /// <summary>
        /// Maps game biomes to stages. Ocean counts as Mountain, and any other or combined biome
        /// value gives None, which keeps a creature off the ladder unless its name is known.
        /// </summary>
        public static Stage FromBiome(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return Stage.Meadows;
                case Heightmap.Biome.BlackForest: return Stage.BlackForest;
                case Heightmap.Biome.Swamp: return Stage.Swamp;
                case Heightmap.Biome.Mountain: return Stage.Mountain;
                case Heightmap.Biome.Plains: return Stage.Plains;
                case Heightmap.Biome.Mistlands: return Stage.Mistlands;
                case Heightmap.Biome.AshLands: return Stage.Ashlands;
                case Heightmap.Biome.DeepNorth: return Stage.DeepNorth;
                case Heightmap.Biome.Ocean: return Stage.Mountain;
                default: return Stage.None;
            }
        }

        /// <summary>
        /// Above height 3000 the biome of the gate index CreatureLevels reports for an interior
        /// wins. Otherwise the heightmap biome is used, then the world generator's biome; with
        /// neither available the result is None.
        /// </summary>
        public static Stage StageAt(Vector3 at)
        {
            if (at.y > 3000f && CreatureLevels.InteriorAt(at, out int gate))
            {
                return FromBiome(BiomeLevels.BiomeAt(gate));
            }

            Stage byNative = FromBiome(Heightmap.FindBiome(at));
            if (byNative != Stage.None)
            {
                return byNative;
            }

            WorldGenerator g = WorldGenerator.instance;
            return g == null ? Stage.None : FromBiome(g.GetBiome(at));
        }

        /// <summary>
        /// An unbound switch counts as on.
        /// </summary>
        private static bool BossStep => StepAfterBoss == null || StepAfterBoss.Value;

        /// <summary>
        ///     How far up the ladder a living creature has stepped by distance alone:
        ///     the defeated boss pulls its biome one stage up, quarter of the step near
        ///     the world centre, most of it at the far edge. 0 before the boss falls,
        ///     for bosses, for the top of the ladder, and when the player turns the
        ///     step off.
        /// </summary>
        public static float BossShare(Stage stage, bool boss, float distance)
        {
            // There is no step for bosses, for None, for the top stage (it has no next rung), for
            // a stage without a boss key, or when the switch is off. The boss key must also be set
            // among ZoneSystem's global keys.
            int s = (int)stage;
            if (boss || !BossStep || s < 0 || s >= Stages - 1 || !bossOf.TryGetValue(stage, out string key))
            {
                return 0;
            }

            ZoneSystem z = ZoneSystem.instance;
            if (z == null || !z.GetGlobalKey(key))
            {
                return 0;
            }

            // Position between the stage's near and far ring, clamped to 0..1, then a lerp between
            // two tunables. Swamp (near 2000, far 6000) at distance 4000 gives t = 0.5, halfway
            // between them. Max(1, …) keeps the divisor positive.
            float t = Mathf.Clamp01((distance - ringNear[s]) / Mathf.Max(1, ringFar[s] - ringNear[s]));
            return Mathf.Clamp01(Mathf.Lerp(Tunables.Of("difficulty.boss-step-near"), Tunables.Of("difficulty.boss-step-far"), t));
        }

        private static float BossShare(Character c) =>
            c == null ? 0f : BossShare(CreatureStage(c), c.IsBoss(), HomeDistance(c));

        // Distance from the world centre on the plane, stored once on the creature's ZDO.
        private static float HomeDistance(Character c)
        {
            // The state is created on first use with the creature's stage; Distance starts at -1,
            // meaning not yet measured.
            CreatureState state = creatures.GetValue(c, x => new CreatureState { Stage = StageOf(x) });
            if (state.Distance >= 0f)
            {
                return state.Distance;
            }

            ZDO zdo = c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            // A distance already on the ZDO wins, so all peers and later loads use the first
            // measurement. Only the owner stores it, taken from the position at that moment; x
            // 3000, z 4000 gives 5000.
            float distance = zdo != null ? zdo.GetFloat(DistKey, -1f) : -1f;
            if (distance < 0f)
            {
                Vector3 at = c.transform.position;
                distance = new Vector2(at.x, at.z).magnitude;
                if (zdo != null && Owner(c))
                {
                    zdo.Set(DistKey, distance);
                }
            }

            return state.Distance = distance;
        }

        /// <summary>
        /// Blends this stage's factor with the next stage's by the boss share; with default health
        /// values, Swamp 1.35, Mountain 2.052 and share 0.5 give 1.701.
        /// </summary>
        private static float Graded(Profile p, Character c, bool boss, bool hp)
        {
            Stage mine = CreatureStage(c);
            float share = BossShare(c);
            float f = p.Factor(mine, boss, hp);
            return share > 0f ? Mathf.Lerp(f, p.Factor(mine + 1, boss, hp), share) : f;
        }

        /// <summary>
        /// Same blend for penetration; with defaults, a Swamp creature at share 0.5 gets armour
        /// penetration 15 + 0.5 × 10 = 20.
        /// </summary>
        private static float GradedPen(Profile p, Character c, bool resist)
        {
            Stage mine = CreatureStage(c);
            float share = BossShare(c);
            float f = p.Pen(mine, resist);
            return share > 0f ? Mathf.Lerp(f, p.Pen(mine + 1, resist), share) : f;
        }

        /// <summary>
        /// Adds or overwrites a prefab's stage; creatures that already cached a stage keep the one
        /// they have.
        /// </summary>
        public static void SetStage(string prefab, Stage stage)
        {
            if (!string.IsNullOrEmpty(prefab))
            {
                stages[prefab] = stage;
            }
        }

        /// <summary>
        /// Exact name first, then the donor-resolved name; a clone linked with Kin to "Troll" gets
        /// BlackForest through the second lookup.
        /// </summary>
        public static Stage Classify(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return Stage.None;
            }

            prefab = prefab.Replace("(Clone)", "");
            return stages.TryGetValue(prefab, out Stage stage) || stages.TryGetValue(DonorOf(prefab), out stage)
                       ? stage
                       : Stage.None;
        }

        /// <summary>What a creature can see of a preset stage.</summary>
        public static Stage DefenceStage(Character c)
        {
            if (c == null)
            {
                return Stage.None;
            }

            // Players have no cached stage, so the biome where they stand is used; creatures use
            // their cached stage.
            return c.IsPlayer() ? StageAt(c.transform.position) : CreatureStage(c);
        }

        /// <summary>
        /// The stage is computed once per Character instance and kept in a ConditionalWeakTable, so
        /// it goes away with the creature and does not change when the creature walks into another
        /// biome.
        /// </summary>
        private static Stage CreatureStage(Character c) => creatures
           .GetValue(c, _ => new CreatureState { Stage = StageOf(c) }).Stage;

        /// <summary>
        /// A known species stage wins over location; only unknown names fall back to the biome
        /// under the creature at that moment.
        /// </summary>
        private static Stage StageOf(Character character)
        {
            Stage own = Classify(RunicBiomeKin.Species(character.gameObject));
            return own != Stage.None ? own : StageAt(character.transform.position);
        }

        /// <summary>
        /// Overrides the cached stage, creating the state if needed, and rescales health at once;
        /// None is ignored.
        /// </summary>
        public static void SetEventStage(Character c, Stage stage)
        {
            if (c == null || stage == Stage.None)
            {
                return;
            }

            creatures.GetValue(c,
                     _ => new CreatureState()).Stage = stage;
            Ensure(c);
        }

        // Players, neutral animals, dvergr and anything a player spawned are never on the ladder.
        public static bool Eligible(bool player, bool tamed, bool ai,
                                    Character.Faction faction, Stage stage) =>
            !player && !tamed && ai && stage != Stage.None &&
            faction != Character.Faction.Players && faction != Character.Faction.PlayerSpawned &&
            faction != Character.Faction.AnimalsVeg && faction != Character.Faction.Dverger;

        /// <summary>
        /// Public form of the ladder test; tamed creatures fail it and are handled by TameScaled
        /// instead.
        /// </summary>
        public static bool IsWild(Character c) => Eligible(c);

        private static bool Eligible(Character c) => c != null && Eligible(c.IsPlayer(), c.IsTamed(), c.GetBaseAI() != null,
            c.GetFaction(), CreatureStage(c));

        /// <summary>
        /// Tamed creatures with AI and a known stage still get stage factors, later cut by
        /// TameShareOf.
        /// </summary>
        private static bool TameScaled(Character c) => c != null && !c.IsPlayer() && c.IsTamed() &&
                                                     c.GetBaseAI() != null && CreatureStage(c) != Stage.None;

        /// <summary>
        /// Wild creatures get 1 and tamed ones the clamped share; 0.5 halves health and damage
        /// after every other factor.
        /// </summary>
        private static float TameShareOf(Character c) => c != null && !c.IsPlayer() && c.IsTamed()
            ? Mathf.Clamp(TamedShare?.Value ?? 1f, .1f, 1f) : 1f;

        /// <summary>
        /// Only the ZDO owner writes health, factors and distance; other peers read what the owner
        /// stored.
        /// </summary>
        private static bool Owner(Character c) => c != null && c.m_nview != null &&
                                                  c.m_nview.IsValid() && c.m_nview.IsOwner();

        public static float Soften(float factor) => Soften(factor, true);

        /// <summary>
        /// Factor f becomes 1 + (f - 1) × LadderScale × HealthScale or DamageScale, each 1 while
        /// unbound. With scales 1 and 2, 1.35 gives 1.7; a factor below 1 moves further below by
        /// the same rule, so 0.99 gives 0.98.
        /// </summary>
        public static float Soften(float factor, bool health)
        {
            float scale = (LadderScale?.Value ?? 1f) * (health ? HealthScale?.Value ?? 1f : DamageScale?.Value ?? 1f);
            return scale != 1f ? 1f + (factor - 1f) * scale : factor;
        }

        /// <summary>
        /// Prefabs in fixedHealth keep vanilla health; Desired returns 1 for their health only, not
        /// their damage.
        /// </summary>
        public static bool FixedHealth(Character c) => c != null && fixedHealth.Contains(Utils.GetPrefabName(c.gameObject));

        /// <summary>
        /// Left-alone creatures, and fixed-health prefabs for health, get 1. With a profile, active
        /// minions and sown creatures use their minion stage factor with global, bonus and staff
        /// factors. All others multiply soul, stage, global, rarity, bonus, tame, power, blight and
        /// level factors.
        /// </summary>
        private static float Desired(Character c, bool hp)
        {
            if (Creatures.IsLeftAlone(c))
            {
                return 1f;
            }

            if (hp && FixedHealth(c))
            {
                return 1f;
            }

            var p = Current;
            bool boss = c != null && c.IsBoss();
            if (c != null && p != null && (MinionLife.IsActive(c) || StarterStaves.IsSown(c)))
            {
                return MinionStageFactor(MinionStageOf(c)) * GlobalFactor(c, hp) * (hp ? CreatureBonuses.HealthFactor(c) : 1f) * StarterStaves.VanillaPower(c, hp);
            }

            return RarityMods3.SoulFactor(c, hp) * StagePart(c, hp) * GlobalFactor(c, hp) *
                   (hp ? RarityRoll.HealthFactor(c) * CreatureBonuses.HealthFactor(c) : 1f) *
                   TameShareOf(c) * MonsterPower.Of(c) * BlightMist.Factor(c, hp) * CreatureLevels.Factor(c, hp);
        }

        /// <summary>
        /// Ladder and tame-scaled creatures take the graded stage factor, the species override for
        /// non-boss health and the boss multiplier for boss health, then Soften. Anything else gets
        /// Soften(1), which is 1.
        /// </summary>
        public static float StagePart(Character c, bool hp)
        {
            var p = Current;
            if (c == null || p == null)
            {
                return 1f;
            }

            bool boss = c.IsBoss();
            bool native = Eligible(c) || TameScaled(c);
            float f = native ? Graded(p, c, boss, hp) : 1f;
            if (hp && native && p.Enabled && !boss)
            {
                f = CreatureHealthFactor(RunicBiomeKin.Species(c.gameObject), f);
            }

            if (hp && native && p.Enabled && boss)
            {
                f *= BossHealthFactor(Utils.GetPrefabName(c.gameObject));
            }

            return Soften(f, hp);
        }

        /// <summary>
        /// Same stage part from a prefab name alone: no boss row, no boss step and no eligibility
        /// test. An unknown name gives stage None and factor 1, unless it is a species with a fixed
        /// health factor.
        /// </summary>
        public static float StagePartOf(string prefab, bool hp)
        {
            var p = Current;
            if (p == null)
            {
                return 1f;
            }

            float f = p.Factor(Classify(prefab), false, hp);
            if (hp && p.Enabled)
            {
                f = CreatureHealthFactor(prefab, f);
            }

            return Soften(f, hp);
        }

        public static float DamageFactor(Character c) => Desired(c, false);

        /// <summary>
        /// Returns the higher of the home stage and the ZDO value under MinionStageKey; a missing
        /// value reads -1 and leaves the home stage.
        /// </summary>
        public static Stage MinionStageOf(Character c)
        {
            Stage home = CreatureStage(c);
            int wanted = c != null && c.m_nview != null && c.m_nview.IsValid()
                             ? c.m_nview.GetZDO().GetInt(MinionStageKey, -1)
                             : -1;
            return wanted > (int)home ? (Stage)wanted : home;
        }

        /// <summary>
        /// Uses the non-boss health row, softened as health; returns 1 until a profile exists.
        /// </summary>
        public static float MinionStageFactor(Stage stage)
        {
            Profile profile = Current;
            return profile == null ? 1f : Soften(profile.Factor(stage, false, true));
        }

        /// <summary>
        /// Players, neutral and other off-ladder creatures get 1; others get the global setting
        /// times the preset multiplier, so offense 1.2 with preset damage 2 gives 2.4.
        /// </summary>
        public static float GlobalFactor(Character c, bool defense)
        {
            if (!Eligible(c) && !TameScaled(c))
            {
                return 1f;
            }

            return ((defense ? GlobalDefense?.Value : GlobalOffense?.Value) ?? 1f) * PresetMultiplier(defense);
        }

        /// <summary>The preset's flat multiplier on health or damage; 1 before Bind.</summary>
        public static float PresetMultiplier(bool health) => (health ? PresetHealth?.Value : PresetDamage?.Value) ?? 1f;

        /// <summary>Turns a creature's stage growth g into 1 + (g - 1) × <paramref name="scale"/>, as a factor on top of g.</summary>
        public static float StageRatio(Character c, bool hp, float scale)
        {
            // For g 2 and scale 0.5 the result is 0.75, so g times it is 1.5; a non-positive g
            // returns 1.
            float g = StagePart(c, hp);
            return g > 0f ? (1f + (g - 1f) * scale) / g : 1f;
        }

        /// <summary>How much harder <paramref name="from"/> hits than vanilla; armour is scaled with it. 1 for no attacker or a player.</summary>
        public static float DifficultyHit(Character from) => from != null && !from.IsPlayer() ? DamageFactor(from) : 1f;

        /// <summary>The damage factor of the biome stage at <paramref name="at"/>.</summary>
        public static float DifficultyHitAt(Vector3 at) => StageFactor(StageAt(at), false);

        /// <summary>
        /// Stage penetration counts only for ladder creatures with a profile. The rarity part is
        /// added for any creature, and the sum is multiplied by GlobalFactor only for ladder
        /// creatures, so zero stays zero.
        /// </summary>
        public static float ArmorPenOf(Character c) =>
            ((c != null && Eligible(c) && Current != null ? GradedPen(Current, c, false) : 0f) + RarityMods.ArmorPen(c)) *
            (Eligible(c) ? GlobalFactor(c, false) : 1f);

        /// <summary>
        /// Same as armour penetration but from the resistance row; the default Plains value 0.10
        /// with global offense and preset damage at 1 stays 0.10 plus any rarity part.
        /// </summary>
        public static float ResistPenOf(Character c) =>
            ((c != null && Eligible(c) && Current != null ? GradedPen(Current, c, true) : 0f) + RarityMods.ResistPen(c)) *
            (Eligible(c) ? GlobalFactor(c, false) : 1f);

        /// <summary>
        /// Not tied to a creature: the global offense setting times the world's enemy damage rate,
        /// without the preset multiplier.
        /// </summary>
        public static float HazardFactor() => (GlobalOffense?.Value ?? 1f) * Game.m_enemyDamageRate;

        /// <summary>
        /// Non-boss factor for a stage, softened; 1 with no profile or for stage None.
        /// </summary>
        public static float StageFactor(Stage stage, bool health) => Soften(Current?.Factor(stage, false, health) ?? 1f, health);

        /// <summary>
        /// Divides out the factor; a zero, negative or non-finite factor divides by 1 instead, so
        /// 300 with factor 3 gives 100.
        /// </summary>
        public static float BaseHealth(float actual, float factor) =>
            actual / (factor > 0f && !float.IsNaN(factor) && !float.IsInfinity(factor) ? factor : 1f);

        /// <summary>
        /// Uses the factor stored on the ZDO when it is positive, otherwise the one Desired would
        /// write now, so the frost patch sees the unscaled max health.
        /// </summary>
        public static float BaseMaxHealth(Character c)
        {
            if (c == null)
            {
                return 0f;
            }

            ZDO zdo = c.m_nview?.GetZDO();
            float f = zdo != null && zdo.GetFloat(HealthKey) > 0f ? zdo.GetFloat(HealthKey) : Desired(c, true);
            return BaseHealth(c.GetMaxHealth(), f);
        }

        /// <summary>
        /// Prefab health times level, with level floored at 1 and negative health at 0; 100 health
        /// at level 3 gives 300. Non-finite health gives 0.
        /// </summary>
        public static float VanillaKillHealth(float prefabHealth, int level) =>
            !float.IsNaN(prefabHealth) && !float.IsInfinity(prefabHealth)
                ? Mathf.Max(0f, prefabHealth) * Mathf.Max(1, level)
                : 0f;

        /// <summary>
        /// A cached non-negative value on the ZDO wins. Otherwise the registered prefab's health,
        /// or this instance's field when no prefab is found, times the level is used, so health
        /// added by max health scaling is not counted.
        /// </summary>
        public static float KillXpHealth(Character character)
        {
            if (character == null)
            {
                return 0f;
            }

            float cached = character.m_nview?.GetZDO()?.GetFloat(KillHealthKey, -1f) ?? -1f;
            if (cached >= 0f && !float.IsNaN(cached) && !float.IsInfinity(cached))
            {
                return cached;
            }

            GameObject prefab = ZNetScene.instance?.GetPrefab(Utils.GetPrefabName(character.gameObject));
            var native = prefab != null ? prefab.GetComponent<Character>() : null;
            return VanillaKillHealth(native != null ? native.m_health : character.m_health, character.GetLevel());
        }

        /// <summary>
        ///     Moves health from one factor to another: the unscaled base times the new factor,
        ///     keeping the wounded fraction.
        /// </summary>
        public static HealthPlan Rebase(float maximum, float current, float oldFactor, float newFactor)
        {
            // Max 200 at half health with old factor 2 and new factor 3 gives base 100, new max
            // 300 and current 150; the Max(…, .0001) guard keeps a zero maximum from dividing by
            // zero.
            float max = BaseHealth(maximum, oldFactor) * newFactor;
            return new HealthPlan
            {
                Maximum = max,
                Current = max * Mathf.Clamp01(current / Mathf.Max(maximum, .0001f))
            };
        }

        /// <summary>
        /// Writes through SetScaledMaxHealth so the SetMaxHealth patch does not scale the value
        /// again. Health is clamped into 0..max, then the factor that later rescales divide by is
        /// stored.
        /// </summary>
        private static void WriteHealth(Character c, HealthPlan p, float factor)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid())
            {
                return;
            }

            SetScaledMaxHealth(c, p.Maximum);
            c.SetHealth(Mathf.Clamp(p.Current, 0f, p.Maximum));
            c.m_nview.GetZDO().Set(HealthKey, factor);
        }

        /// <summary>
        /// Brings a creature's health to Desired on its owner. It does nothing until a profile
        /// exists, so a client rescales only after the server's reply.
        /// </summary>
        public static void Ensure(Character c)
        {
            if (Current == null || !Owner(c) || c.IsPlayer())
            {
                return;
            }

            ZDO zdo = c.m_nview.GetZDO();
            float max = c.GetMaxHealth();
            // A max health that is NaN, infinite or above 1e8 is rebuilt: the stored factor is
            // reset to 1, the game's own setup is called through reflection, and the creature is
            // healed to the resulting maximum.
            if (float.IsNaN(max) || float.IsInfinity(max) || max > 1e8f)
            {
                Plugin.Log?.LogWarning($"[Difficulty] {c.name}: max health {max} rebuilt from the prefab");
                zdo.Set(HealthKey, 1f);
                try
                {
                    AccessTools.Method(typeof(Character), "SetupMaxHealth").Invoke(c, null);
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogWarning("[Difficulty] rebuild failed: " + e.Message);
                }

                c.SetHealth(c.GetMaxHealth());
                return;
            }

            // Rescales only when the stored and wanted factors differ beyond float tolerance, so
            // repeated calls from Awake, taming and the sweep usually cost one comparison.
            float had = zdo.GetFloat(HealthKey, 1f);
            float want = Desired(c, true);
            if (Mathf.Approximately(had, want))
            {
                return;
            }

            WriteHealth(c, Rebase(c.GetMaxHealth(), c.GetHealth(), had, want), want);
        }

        /// <summary>
        /// Every five seconds, each loaded non-player creature gets a blight progress refresh and
        /// an Ensure. This catches factor changes from settings, boss kills or rarity.
        /// </summary>
        public static void Tick()
        {
            if (Time.time < nextSweep)
            {
                return;
            }

            nextSweep = Time.time + 5f;
            List<Character> all = Character.GetAllCharacters();
            if (all == null)
            {
                return;
            }

            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.IsPlayer())
                {
                    continue;
                }

                BlightMist.RefreshProgress(c);
                Ensure(c);
            }
        }

        /// <summary>
        /// The thread-static counter is raised around the call so the SetMaxHealth prefix on this
        /// thread leaves the value alone; finally keeps the count right if the setter throws.
        /// </summary>
        public static void SetScaledMaxHealth(Character c, float health)
        {
            if (c == null)
            {
                return;
            }

            alreadyScaledMaxHealth++;
            try
            {
                c.SetMaxHealth(health);
            }
            finally
            {
                alreadyScaledMaxHealth--;
            }
        }

        /// <summary>
        /// Extra boss health multipliers keyed by prefab name, applied on top of the ladder's boss
        /// health row.
        /// </summary>
        private static readonly Dictionary<string, float> bossHealth =
            new Dictionary<string, float>(StringComparer.Ordinal) { { "Bonemass", 1.2f }, { "GoblinKing", 1.2f } };

        /// <summary>
        /// Clone name to donor name, filled by Kin and followed by DonorOf.
        /// </summary>
        private static readonly Dictionary<string, string> donors =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Global key marking each stage's boss as defeated, read by BossShare from ZoneSystem; the
        /// top stage has a key but never steps, since there is no next rung.
        /// </summary>
        private static readonly Dictionary<Stage, string> bossOf =
            new Dictionary<Stage, string>
            {
                { Stage.Meadows, "defeated_eikthyr" },
                { Stage.BlackForest, "defeated_gdking" },
                { Stage.Swamp, "defeated_bonemass" },
                { Stage.Mountain, "defeated_dragon" },
                { Stage.Plains, "defeated_goblinking" },
                { Stage.Mistlands, "defeated_queen" },
                { Stage.Ashlands, "defeated_fader" },
                { Stage.DeepNorth, "defeated_frozenking" }
            };
        /// <summary>
        /// Per-stage distances from the world centre. At or inside ringNear the step has its near
        /// value, at or beyond ringFar its far value; Meadows starts at 0, so its step grows from
        /// the centre outward.
        /// </summary>
        private static readonly float[] ringNear =
            { 0, 600, 2000, 1000, 3000, 6000, 8000, 8000 };
        private static readonly float[] ringFar =
            { 5000, 6000, 6000, 9000, 8000, 10000, 10500, 10500 };

        /// <summary>
        /// Prefab name to ladder stage for known creatures; names missing here and without a donor
        /// fall back to the biome they stand in.
        /// </summary>
        private static readonly Dictionary<string, Stage> stages =
            new Dictionary<string, Stage>(StringComparer.Ordinal)
            {
                { "Greyling", Stage.Meadows }, { "Neck", Stage.Meadows }, { "Eikthyr", Stage.Meadows },
                { "Greydwarf", Stage.BlackForest }, { "Greydwarf_Elite", Stage.BlackForest },
                { "Greydwarf_Shaman", Stage.BlackForest }, { "Ghost", Stage.BlackForest }, { "Troll", Stage.BlackForest },
                { "Skeleton", Stage.BlackForest }, { "Skeleton_NoArcher", Stage.BlackForest },
                { "Skeleton_Hildir", Stage.BlackForest }, { "gd_king", Stage.BlackForest },
                { "Draugr", Stage.Swamp }, { "Draugr_Elite", Stage.Swamp }, { "Draugr_Ranged", Stage.Swamp },
                { "Blob", Stage.Swamp }, { "BlobElite", Stage.Swamp }, { "Leech", Stage.Swamp }, { "Wraith", Stage.Swamp },
                { "Abomination", Stage.Swamp }, { "Surtling", Stage.Swamp }, { "Bonemass", Stage.Swamp },
                { "Wolf", Stage.Mountain }, { "Fenring", Stage.Mountain }, { "Fenring_Cultist", Stage.Mountain },
                { "Ulv", Stage.Mountain }, { "Hatchling", Stage.Mountain }, { "StoneGolem", Stage.Mountain },
                { "Bat", Stage.Mountain }, { "Dragon", Stage.Mountain }, { "PT_Rungard", Stage.Mountain },
                { "Goblin", Stage.Plains }, { "GoblinBrute", Stage.Plains }, { "GoblinShaman", Stage.Plains },
                { "Deathsquito", Stage.Plains }, { "Lox", Stage.Plains }, { "BlobTar", Stage.Plains },
                { "GoblinKing", Stage.Plains }, { "PT_Morgrim", Stage.Plains },
                { "Seeker", Stage.Mistlands }, { "SeekerBrute", Stage.Mistlands }, { "SeekerBrood", Stage.Mistlands },
                { "Gjall", Stage.Mistlands }, { "Tick", Stage.Mistlands }, { "SeekerQueen", Stage.Mistlands },
                { "Charred_Melee", Stage.Ashlands }, { "Charred_Mage", Stage.Ashlands }, { "Charred_Twitcher", Stage.Ashlands },
                { "Charred_Archer", Stage.Ashlands }, { "Morgen", Stage.Ashlands }, { "FallenValkyrie", Stage.Ashlands },
                { "Asksvin", Stage.Ashlands }, { "Volture", Stage.Ashlands }, { "BonemawSerpent", Stage.Ashlands },
                { "Fader", Stage.Ashlands },
                { "Draugr_sleeping", Stage.Swamp }, { "Skeleton_Swamps", Stage.Swamp },
                { "Skeleton_Swamps_noarcher", Stage.Swamp }, { "Bat_Swamp", Stage.Swamp }, { "Leech_cave", Stage.Swamp },
                { "Skeleton_Mountains", Stage.Mountain }, { "Skeleton_Mountains_noarcher", Stage.Mountain },
                { "Fenring_Cultist_Hildir", Stage.Mountain },
                { "GoblinArcher", Stage.Plains }, { "GoblinBrute_Hildir", Stage.Plains }, { "GoblinBruteBros", Stage.Plains },
                { "GoblinShaman_Hildir", Stage.Plains },
                { "Morgen_NonSleeping", Stage.Ashlands }, { "Charred_Melee_Fader", Stage.Ashlands },
                { "Charred_Archer_Fader", Stage.Ashlands }, { "Charred_Twitcher_Summoned", Stage.Ashlands },
                { "BlobLava", Stage.Ashlands },
                { "Frysling", Stage.DeepNorth }, { "TrollFrost", Stage.DeepNorth }, { "BlobFrost", Stage.DeepNorth },
                { "BlobMork", Stage.DeepNorth }, { "BlobMorkMini", Stage.DeepNorth }, { "Barka", Stage.DeepNorth },
                { "ShadowPerson", Stage.DeepNorth }, { "Elaking", Stage.DeepNorth }, { "ElakingMole", Stage.DeepNorth },
                { "JotunWarrior", Stage.DeepNorth }, { "JotunWitch", Stage.DeepNorth },
                { "FrozenKing", Stage.DeepNorth }, { "FrozenKing_0", Stage.DeepNorth }, { "FrozenKing_p2", Stage.DeepNorth },
                { "FrozenKing_p3", Stage.DeepNorth },
                { "Skeleton_Meadows", Stage.Meadows }, { "Skeleton_Meadows_noarcher", Stage.Meadows },
                { "Troll_sleeping", Stage.BlackForest }, { "Bjorn", Stage.BlackForest }, { "Bjorn_sleeping", Stage.BlackForest },
                { "Bjorn_spiritcaller", Stage.BlackForest }, { "Skeleton_Hildir_nochest", Stage.BlackForest },
                { "Ghost_sleeping", Stage.BlackForest }, { "Ghost_old", Stage.BlackForest },
                { "Writhan", Stage.Swamp }, { "Draugr_Elite_sleeping", Stage.Swamp }, { "Draugr_Ranged_sleeping", Stage.Swamp },
                { "Skeleton_Poison", Stage.Swamp },
                { "Fenring_Cultist_Hildir_nochest", Stage.Mountain },
                { "Unbjorn", Stage.Plains }, { "Goblin_Gem", Stage.Plains }, { "GoblinBruteBros_nochest", Stage.Plains },
                { "GoblinShaman_Hildir_nochest", Stage.Plains },
                { "TheHive", Stage.Mistlands }, { "Hive", Stage.Mistlands },
                { "Charred_Melee_Dyrnwyn", Stage.Ashlands }, { "Asksvin_hatchling", Stage.Ashlands },
                { "Moose", Stage.DeepNorth }, { "Greydwarf_Frozen", Stage.DeepNorth }, { "Greydwarf_Shaman_Frozen", Stage.DeepNorth },
                { "Skeleton_DeepNorth", Stage.DeepNorth }, { "ElakingLantern", Stage.DeepNorth },
                { "JotunWarriorDualWield", Stage.DeepNorth }, { "GoblinDeepNorth", Stage.DeepNorth }
            };

        /// <summary>
        /// ZDO key for the plane distance HomeDistance stores once.
        /// </summary>
        private const string DistKey = "PT_StageDist";

        /// <summary>
        /// Time of the next Tick sweep; RefreshWorldCreatures also pushes it.
        /// </summary>
        static float nextSweep;
        /// <summary>
        /// Per-Character cached stage and distance; weak keys let entries go away with the
        /// creature.
        /// </summary>
        static readonly ConditionalWeakTable<Character, CreatureState> creatures = new ConditionalWeakTable<Character, CreatureState>();
        private static readonly HashSet<string> fixedHealth = new HashSet<string> { "FrozenKing_p2" };
        /// <summary>
        /// Assembly names whose SetMaxHealth calls are left unscaled, checked by FromScaledCaller.
        /// </summary>
        private static readonly string[] ScaledCallers = { "ExtendedBosses" };
        /// <summary>
        /// ForeignCaller treats frames from this assembly or the game's as not foreign.
        /// </summary>
        private static readonly Assembly ownAsm = typeof(EnemyDifficulty).Assembly;
        private static readonly Assembly gameAsm = typeof(Character).Assembly;
        /// <summary>
        /// Caller assembly names already logged by DerivedFromRead, so each is reported once.
        /// </summary>
        private static readonly HashSet<string> toldDerived = new HashSet<string>();
        /// <summary>
        /// Max health a caller set this frame, raw and scaled, for FollowMaxHealth to translate a
        /// following SetHealth.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, JustScaled> justScaled =
            new ConditionalWeakTable<Character, JustScaled>();

        /// <summary>
        /// Nesting depth of SetScaledMaxHealth; above 0 the SetMaxHealth prefix returns early.
        /// </summary>
        [ThreadStatic]
        static int alreadyScaledMaxHealth;

        /// <summary>
        /// Character and frame of the last GetMaxHealth call on this thread, recorded by
        /// MaxHealthRead and consumed by DerivedFromRead.
        /// </summary>
        [ThreadStatic]
        static Character lastRead;

        [ThreadStatic]
        static int lastReadFrame;

        /// <summary>
        /// Makes DerivedFromRead treat the caller as foreign without a stack walk.
        /// </summary>
        internal static bool TestForeign;

        /// <summary>
        /// Whether any listed assembly is loaded; null until the first check, then fixed for the
        /// rest of the run.
        /// </summary>
        static bool? scaledCallersLoaded;
        static bool FromScaledCaller()
        {
            if (!scaledCallersLoaded.HasValue)
            {
                bool loaded = false;
                // A failure while reading the plugin list leaves loaded false, so the stack walk
                // below is skipped from then on.
                try
                {
                    foreach (BepInEx.PluginInfo info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                    {
                        string name = info?.Instance?.GetType().Assembly.GetName().Name;
                        if (name != null && Array.IndexOf(ScaledCallers, name) >= 0)
                        {
                            loaded = true;
                        }
                    }
                }
                catch
                {
                }

                scaledCallersLoaded = loaded;
            }

            if (!scaledCallersLoaded.GetValueOrDefault())
            {
                return false;
            }

            // Skips two frames and scans the rest; any frame from a listed assembly leaves the max
            // health unscaled.
            StackFrame[] frames = new StackTrace(2, false).GetFrames();
            if (frames == null)
            {
                return false;
            }

            foreach (StackFrame f in frames)
            {
                string asm = f.GetMethod()?.DeclaringType?.Assembly.GetName().Name;
                if (asm != null && Array.IndexOf(ScaledCallers, asm) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        // A foreign caller that set max health from GetMaxHealth() in the same frame already
        // carries our factor; it must not be applied a second time.
        private static bool DerivedFromRead(Character c)
        {
            // Only a read of the same creature in the same frame counts. The record is cleared
            // here, so one read excuses at most one SetMaxHealth.
            if (lastRead != c || lastReadFrame != Time.frameCount)
            {
                return false;
            }

            lastRead = null;
            string caller = TestForeign ? "selftest" : ForeignCaller();
            if (caller == null)
            {
                return false;
            }

            if (toldDerived.Add(caller))
            {
                Plugin.Log?.LogInfo("[Сложность] " + caller + " ставит здоровье от GetMaxHealth(): его числа уже наши, множитель не применяется");
            }

            return true;
        }

        /// <summary>
        /// Walks the stack past dynamic or Harmony-generated methods, the MaxHealth patch and
        /// SetMaxHealth itself. The first remaining frame decides: this mod, the game or Harmony
        /// gives null, and any other assembly gives its name.
        /// </summary>
        private static string ForeignCaller()
        {
            StackFrame[] frames = new StackTrace(2, false).GetFrames();
            if (frames == null)
            {
                return null;
            }

            foreach (StackFrame frame in frames)
            {
                MethodBase method = frame.GetMethod();
                Type t = method?.DeclaringType;
                if (t == null || t.Assembly.IsDynamic || method.Name.StartsWith("DMD<", StringComparison.Ordinal) ||
                    t == typeof(MaxHealth))
                {
                    continue;
                }

                if (method.Name == "SetMaxHealth" && typeof(Character).IsAssignableFrom(t))
                {
                    continue;
                }

                if (t.Assembly == ownAsm || t.Assembly == gameAsm || t.Assembly.GetName().Name == "0Harmony")
                {
                    return null;
                }

                return t.Assembly.GetName().Name;
            }

            return null;
        }

        /// <summary>
        /// DamageTypes is a struct, so the caller's copy is changed and returned. Each of the nine
        /// damage kinds is multiplied; slash 20 at factor 1.5 becomes 30.
        /// </summary>
        public static HitData.DamageTypes ScaleCombat(HitData.DamageTypes d, float f)
        {
            d.m_damage *= f;
            d.m_blunt *= f;
            d.m_slash *= f;
            d.m_pierce *= f;
            d.m_fire *= f;
            d.m_frost *= f;
            d.m_lightning *= f;
            d.m_poison *= f;
            d.m_spirit *= f;
            return d;
        }

        // Damage scales once: a hit that already is a scaled copy passes through unchanged.
        public static HitData ScaleHit(HitData original, float factor)
        {
            // Factor 1 and hits already marked as scaled come back as they are. Otherwise a clone
            // is scaled and marked, and the original's damage values stay as they were.
            if (original == null || factor == 1f || scaledHits.TryGetValue(original, out Applied _))
            {
                return original;
            }

            HitData scaled = original.Clone();
            scaled.m_damage = ScaleCombat(scaled.m_damage, factor);
            scaledHits.Add(scaled, new Applied());
            return scaled;
        }

        /// <summary>
        /// Marks HitData objects produced by ScaleHit; weak keys drop with the hit.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, Applied> scaledHits =
            new ConditionalWeakTable<HitData, Applied>();

        /// <summary>
        /// The constructor copies every array, so later changes to the arrays passed in do not
        /// reach the profile; a missing penetration row becomes eight zeros.
        /// </summary>
        public sealed class Profile
        {
            public readonly bool Enabled;
            public readonly float[] Health;
            public readonly float[] Damage;
            public readonly float[] BossHealth;
            public readonly float[] BossDamage;
            public readonly float[] ArmorPen;
            public readonly float[] ResistPen;

            public Profile(bool enabled, float[] health, float[] damage, float[] bossHealth, float[] bossDamage,
                           float[] armorPen = null, float[] resistPen = null)
            {
                Enabled = enabled;
                Health = (float[])health.Clone();
                Damage = (float[])damage.Clone();
                BossHealth = (float[])bossHealth.Clone();
                BossDamage = (float[])bossDamage.Clone();
                ArmorPen = armorPen != null ? (float[])armorPen.Clone() : new float[Stages];
                ResistPen = resistPen != null ? (float[])resistPen.Clone() : new float[Stages];
            }

            /// <summary>
            /// A disabled profile or an out-of-range stage, including None (-1), gives 1. Otherwise
            /// health and boss pick the row, so a Swamp boss's health reads BossHealth[2].
            /// </summary>
            public float Factor(Stage stage, bool boss, bool health)
            {
                int s = (int)stage;
                if (!Enabled || s < 0 || s >= Stages)
                {
                    return 1f;
                }

                return (health ? boss ? BossHealth : Health : boss ? BossDamage : Damage)[s];
            }

            /// <summary>
            /// Same guard but returns 0, so penetration stays off for disabled profiles and unknown
            /// stages.
            /// </summary>
            public float Pen(Stage stage, bool resist)
            {
                int s = (int)stage;
                if (!Enabled || s < 0 || s >= Stages)
                {
                    return 0f;
                }

                return (resist ? ResistPen : ArmorPen)[s];
            }
        }

        /// <summary>
        /// Starts a session: clears the remote profile, resets the request timer and registers the
        /// RPC handlers.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class GameStart
        {
            private static void Postfix()
            {
                sessionActive = true;
                remote = null;
                requestAt = 0f;
                Register();
            }
        }

        /// <summary>
        /// The local player's spawn sends the first request.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Spawn
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    Request();
                }
            }
        }

        /// <summary>
        /// Each frame without a remote profile tries again; Request stops on a server and waits
        /// five seconds between sends.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Update")]
        private static class Retry
        {
            private static void Postfix()
            {
                if (remote == null)
                {
                    Request();
                }
            }
        }

        /// <summary>
        /// Runs before the scene is torn down. Ending the session here turns Register and Request
        /// into no-ops and forces a fresh registration and request in the next session.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class Clear
        {
            private static void Prefix()
            {
                sessionActive = false;
                remote = null;
                registeredRpc = null;
                requestAt = 0f;
            }
        }

        /// <summary>
        /// Per-creature cache; Distance -1 means not yet measured.
        /// </summary>
        private sealed class CreatureState
        {
            public Stage Stage;
            public float CheckAt;
            public float Distance = -1f;
        }

        /// <summary>
        /// Multiplies body armour by global defense times the preset health multiplier for ladder
        /// and tame-scaled creatures; players and other creatures get 1, and zero armour stays
        /// zero.
        /// </summary>
        [HarmonyPatch(typeof(Character), "GetBodyArmor")]
        private static class BodyArmor
        {
            private static void Postfix(Character __instance, ref float __result)
            {
                __result *= GlobalFactor(__instance, true);
            }
        }

        /// <summary>
        /// A creature's health is scaled as soon as it wakes, if this peer owns it and a profile
        /// exists.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Awake")]
        private static class Awake
        {
            private static void Postfix(Character __instance)
            {
                Ensure(__instance);
            }
        }

        /// <summary>
        /// Taming makes Eligible fail and TameScaled pass, so health is rescaled to the tame share
        /// of the wild factor.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_SetTamed")]
        private static class Tamed
        {
            private static void Postfix(Character __instance)
            {
                Ensure(__instance);
            }
        }

        /// <summary>
        /// Passed from the SetMaxHealth prefix to its postfix: the health fraction before the
        /// change, the factor applied and the raw argument.
        /// </summary>
        public sealed class MaxHealthState
        {
            public float Fraction;
            public float Factor;
            public float Raw;
        }

        [HarmonyPatch(typeof(Character), "GetMaxHealth")]
        private static class MaxHealthRead
        {
            /// <summary>
            /// Runs last among postfixes and records the read for DerivedFromRead.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Character __instance)
            {
                lastRead = __instance;
                lastReadFrame = Time.frameCount;
            }
        }

        [HarmonyPatch(typeof(Character), "SetMaxHealth")]
        private static class MaxHealth
        {
            /// <summary>
            /// Runs after other prefixes so it scales the final argument. It skips nested writes,
            /// non-owners, players, listed callers and values just read from GetMaxHealth; if both
            /// the stored and wanted factors are 1 the value passes through.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Character __instance, ref float health, out MaxHealthState __state)
            {
                __state = null;
                if (alreadyScaledMaxHealth > 0 || !Owner(__instance) || __instance.IsPlayer() ||
                    FromScaledCaller() || DerivedFromRead(__instance))
                {
                    return;
                }

                float had = __instance.m_nview.GetZDO().GetFloat(HealthKey, 1f);
                // Without a profile the stored factor is reapplied, so a client keeps the owner's
                // scale until the server's profile arrives.
                float want = Current == null ? had : Desired(__instance, true);
                if (want == 1f && had == 1f)
                {
                    return;
                }

                // The fraction is taken against the old maximum before the setter runs, so a
                // creature at half health stays at half of the new maximum.
                __state = new MaxHealthState
                {
                    Fraction = Mathf.Clamp01(__instance.GetHealth() / Mathf.Max(__instance.GetMaxHealth(), .0001f)),
                    Factor = want,
                    Raw = health
                };
                // A raw 100 with factor 2.5 reaches the setter as 250.
                health *= want;
            }

            private static void Postfix(Character __instance, MaxHealthState __state)
            {
                if (__state == null)
                {
                    return;
                }

                // Rewrites max and current health through WriteHealth, which stores the factor;
                // its own SetMaxHealth call goes through SetScaledMaxHealth and is not scaled
                // again.
                WriteHealth(__instance,
                            new HealthPlan
                            {
                                Maximum = __instance.GetMaxHealth(),
                                Current = __instance.GetMaxHealth() * __state.Fraction
                            },
                            __state.Factor);
                // Remove comes before Add because ConditionalWeakTable.Add throws on a key already
                // present; the entry lets FollowMaxHealth translate a SetHealth in the same frame.
                justScaled.Remove(__instance);
                justScaled.Add(__instance,
                               new JustScaled
                               {
                                   Raw = __state.Raw, Scaled = __instance.GetMaxHealth(), Frame = Time.frameCount
                               });
            }
        }

        private sealed class JustScaled
        {
            public float Raw;
            public float Scaled;
            public int Frame;
        }

        // A caller that sets health right after setting the raw maximum in the same frame
        // keeps the same missing amount against the scaled maximum.
        [HarmonyPatch(typeof(Character), "SetHealth")]
        private static class FollowMaxHealth
        {
            private static readonly Assembly own = typeof(EnemyDifficulty).Assembly;

            /// <summary>
            /// Runs first so later prefixes see the translated value. The entry is used once: it is
            /// removed before any check.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance, ref float health)
            {
                if (__instance == null || !justScaled.TryGetValue(__instance, out JustScaled scaled))
                {
                    return;
                }

                justScaled.Remove(__instance);
                // Only a positive health no higher than the raw maximum plus 0.01, set in the same
                // frame, counts. Raw 100, scaled 250 and health 80 give 250 - 20 = 230, never
                // below min(1, scaled).
                if (scaled.Frame != Time.frameCount || health <= 0f || scaled.Raw <= 0f || health > scaled.Raw + 0.01f)
                {
                    return;
                }

                // This mod's own SetHealth calls already work in scaled numbers and pass through
                // unchanged.
                if (FromOwnCode())
                {
                    return;
                }

                health = Mathf.Clamp(scaled.Scaled - (scaled.Raw - health), Mathf.Min(1f, scaled.Scaled), scaled.Scaled);
            }

            private static bool FromOwnCode()
            {
                // Skips only this method's frame, then generated frames, this patch class and
                // SetHealth itself; the first real caller decides whether the call came from this
                // assembly.
                StackFrame[] frames = new StackTrace(1, false).GetFrames();
                if (frames == null)
                {
                    return false;
                }

                foreach (StackFrame frame in frames)
                {
                    MethodBase method = frame.GetMethod();
                    Type t = method?.DeclaringType;
                    if (t == null || t == typeof(FollowMaxHealth) || t.Assembly.IsDynamic ||
                        method.Name.StartsWith("DMD<", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (method.Name == "SetHealth" && typeof(Character).IsAssignableFrom(t))
                    {
                        continue; // the code under the patch; caller context lives past it
                    }

                    return t.Assembly == own;
                }

                return false;
            }
        }

        private sealed class Applied
        {
        }

        /// <summary>
        /// On the victim's owner, scales a hit whose attacker is on the ladder, a servant (tamed,
        /// active minion or sown) or has a rarity; ram hits are skipped. The ref parameter is
        /// replaced by a scaled clone.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Damage
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance, ref HitData hit)
            {
                if (!Owner(__instance) || hit == null || Current == null)
                {
                    return;
                }

                if (ShieldOps.IsRam(hit))
                {
                    return;
                }

                Character attacker = hit.GetAttacker();
                bool servant = attacker != null && !attacker.IsPlayer() &&
                               (attacker.IsTamed() || MinionLife.IsActive(attacker) || StarterStaves.IsSown(attacker));
                bool rare = attacker != null && !attacker.IsPlayer() && CreatureRarity.Of(attacker) != default;
                if (!Eligible(attacker) && !servant && !rare)
                {
                    return;
                }

                // A null attacker or a player fails all three tests and has already returned, so
                // Desired runs only for creatures here.
                hit = ScaleHit(hit, Desired(attacker, false));
            }
        }

        /// <summary>
        /// Every call to Character.GetMaxHealth in SE_Frost.AddDamage becomes a call to the static
        /// BaseMaxHealth, which takes the same character from the stack, so frost works from
        /// unscaled max health. The opcode becomes Call because the target is static.
        /// </summary>
        [HarmonyPatch(typeof(SE_Frost), "AddDamage")]
        private static class Frost
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                MethodInfo get = typeof(Character).GetMethod("GetMaxHealth");
                MethodInfo own = typeof(EnemyDifficulty).GetMethod("BaseMaxHealth");
                foreach (CodeInstruction instruction in code)
                {
                    if (instruction.Calls(get))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = own;
                    }

                    yield return instruction;
                }
            }
        }

        /// <summary>
        /// Target max and current health produced by Rebase or the SetMaxHealth postfix and written
        /// by WriteHealth.
        /// </summary>
        public struct HealthPlan
        {
            public float Maximum;
            public float Current;
        }

        /// <summary>
        /// Values 0–7 index every profile row; None is -1 and falls outside, giving factor 1 and
        /// penetration 0.
        /// </summary>
        public enum Stage
        {
            None = -1,
            Meadows = 0,
            BlackForest = 1,
            Swamp = 2,
            Mountain = 3,
            Plains = 4,
            Mistlands = 5,
            Ashlands = 6,
            DeepNorth = 7
        }
    }
}
