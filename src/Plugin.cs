using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Utils;
using HarmonyLib;
using PassiveTree.Compat;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

namespace PassiveTree
{
    [BepInDependency("dev.maks2204.bestautosort", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("goldenrevolver.quick_stack_store", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ymiron.valheim.itemdrawers", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("kg.ItemDrawers", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.VersionCheckOnly, Jotunn.Utils.VersionStrictness.Minor)]
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "prirazo.pathofselnotix";
        public const string NAME = "Path of Selnotix";
        public const string VERSION = "6.0.15";

        public static ManualLogSource Log;

        public static ConfigEntry<KeyboardShortcut> ToggleKey;
        public static ConfigEntry<KeyboardShortcut> MassPlantKey;
        public static ConfigEntry<KeyboardShortcut> HuginKey;
        public static ConfigEntry<KeyboardShortcut> QuickMarkKey;
        public static ConfigEntry<KeyboardShortcut> QuickStackKey;
        public static ConfigEntry<KeyboardShortcut> SortBagKey;
        public static ConfigEntry<KeyboardShortcut> ReloadKey;
        public static ConfigEntry<float> QuickStackRange;
        public static ConfigEntry<int> MassPlantWidth;
        public static ConfigEntry<int> MassPlantLength;
        public static ConfigEntry<bool> MassPlantCentreWidth;
        public static ConfigEntry<bool> MassPlantCentreLength;
        public static ConfigEntry<float> ZoomSpeed;
        public static ConfigEntry<float> HudScale;
        public static ConfigEntry<float> TopBarScale;
        public static ConfigEntry<float> MapIconSize;
        public static ConfigEntry<float> MapSnapDistance;
        public static ConfigEntry<float> MapPlayerArrowSize;
        public static ConfigEntry<float> MapOtherPlayersSize;
        public static ConfigEntry<bool> EvenMapFog;
        public static ConfigEntry<bool> HudEnabled;
        public static ConfigEntry<bool> TreeSounds;
        public static ConfigEntry<bool> ConsoleEnabled;
        public static ConfigEntry<bool> WildSowingEnabled;
        public static ConfigEntry<bool> ShowDamagePanel;
        public static ConfigEntry<bool> ShowClasses;
        public static ConfigEntry<bool> ResourceCells;
        public static ConfigEntry<bool> HuntTracksForced;
        public static ConfigEntry<bool> ShowEmptyNodes;
        public static ConfigEntry<bool> CraftFogOn;
        public static ConfigEntry<bool> KeepSharedItemData;
        public static ConfigEntry<bool> SmoothIcons;
        public static ConfigEntry<bool> PixelModelTextures;
        public static ConfigEntry<bool> WalkThroughMinions;
        public static ConfigEntry<bool> CraftByCategory;
        public static ConfigEntry<bool> CraftByCategoryWithOthers;
        public static ConfigEntry<bool> ReducedMotion;
        public static ConfigEntry<bool> LootBeams;
        public static ConfigEntry<int> ResourceCellStack;
        public static ConfigEntry<bool> ConvenienceMastery;
        public static ConfigEntry<HudCorner> HudCorner;
        public static ConfigEntry<BuildColors> BuildColors;
        public static ConfigEntry<ColourVision> ColourVisionMode;
        public static ConfigEntry<bool> StatusStrip;
        public static ConfigEntry<bool> CustomItemTooltip;
        public static ConfigEntry<bool> ShowMonolithZones;
        public static ConfigEntry<float> ScentBrightness;
        public static ConfigEntry<float> MovementXpShare;
        public static ConfigEntry<float> PeacefulXpShare;
        public static ConfigEntry<float> PeacefulXpTail;
        public static ConfigEntry<float> CraftXpMultiplier;
        public static ConfigEntry<int> CraftTaskPoints;
        public static ConfigEntry<int> CraftAreaPoints;
        public static ConfigEntry<int> CraftLevelPoints;
        public static ConfigEntry<int> CraftPointsPerRune;
        public static ConfigEntry<int> EurekaPoints;
        public static ConfigEntry<float> EurekaChance;
        public static ConfigEntry<float> EurekaStartChance;
        public static ConfigEntry<int> DebugCraftPoints;
        public static ConfigEntry<float> PointsPerLevel;
        public const float MinPointsPerLevel = 0.01f;
        public static ConfigEntry<float> CraftPointsPerLevel;
        public static ConfigEntry<Vector2> HudOffset;
        public static ConfigEntry<float> CombatXpMultiplier;
        public static ConfigEntry<float> WorkXpMultiplier;
        public static ConfigEntry<float> TravelXpMultiplier;

        public static ConfigEntry<float> FoodBaseMultiplier;
        public static ConfigEntry<float> RestedBaseMultiplier;
        public static ConfigEntry<float> RestedDurationMultiplier;
        public static ConfigEntry<float> XpPerSkillGain;
        public static ConfigEntry<float> KillXpPerHealth;
        public static ConfigEntry<float> BossXpMultiplier;
        public static ConfigEntry<float> BuildXp;
        public static ConfigEntry<float> ExploreXpPerPixel;
        public static ConfigEntry<float> LevelBaseXp;
        public static ConfigEntry<float> LevelExponent;
        public static ConfigEntry<float> BaseSkillLevel;
        public static ConfigEntry<float> DeathXpLossPct;
        public static ConfigEntry<float> TreePower;
        public static ConfigEntry<float> XpMultiplier;
        public static ConfigEntry<float> PickXp;
        public static ConfigEntry<float> HarvestXpPerHealth;
        public static ConfigEntry<float> StarXpBonus;
        public static ConfigEntry<float> ShareXpRadius;
        public static ConfigEntry<float> NightXpBonus;
        public static ConfigEntry<bool> ShareXp;
        public static ConfigEntry<bool> SplitDamageNumbers;
        public static ConfigEntry<string> RecommendedLevels;
        public static ConfigEntry<int> BiomeXpGrace;
        public static ConfigEntry<int> BiomeXpFullGap;
        public static ConfigEntry<float> BiomeXpFloor;
        public static ConfigEntry<int> MaxLevel;

        // Respec
        public static ConfigEntry<int> RespecCostPerPoint;
        public static ConfigEntry<int> PointsPerDungeon;
        public static ConfigEntry<int> DungeonsPerPoint;
        public static ConfigEntry<int> DungeonsPerKind;
        public static ConfigEntry<int> PointsPerBoss;
        public static ConfigEntry<int> PointsPerRune;
        public static ConfigEntry<int> DebugPoints;
        public static ConfigEntry<int> MaxDungeonsCounted;
        public static ConfigEntry<int> MaxRunesCounted;
        public static ConfigEntry<int> RuneCraftPerBiome;
        public static ConfigEntry<int> ConfigVersion;
        public const int PointDefaultsMoved = 36;

        public static ConfigEntry<string> DungeonLocations;
        public static ConfigEntry<string> BossKeys;

        public static ConfigEntry<int> PointsPerMonolith;
        public static ConfigEntry<int> MaxMonolithsCounted;
        public static ConfigEntry<int> MonolithCount;
        public static ConfigEntry<int> MonolithGuardCount;
        public static ConfigEntry<int> MonolithApart;
        public static ConfigEntry<int> MonolithSiegeSeconds;
        public static ConfigEntry<float> MonolithWaveSeconds;
        public static ConfigEntry<float> MonolithLootShare;

        public static ConfigEntry<bool> ShieldEnabled;
        public static ConfigEntry<bool> ShieldRunes;
        public static ConfigEntry<bool> LevitateEnabled;
        public static ConfigEntry<bool> GlancingEnabled;
        public static ConfigEntry<bool> PortalOreAnyTime;
        public static ConfigEntry<bool> PortalAnything;
        public static ConfigEntry<float> HudBarCap;
        public static ConfigEntry<bool> HudAlwaysStamina;
        public static ConfigEntry<bool> HudAlwaysEitr;
        public static ConfigEntry<bool> HudReservedEitr;
        public static ConfigEntry<float> GlancingBase;
        public static ConfigEntry<float> GlancingCut;
        public static ConfigEntry<float> LevitateHeight;
        public static ConfigEntry<float> LevitateHighSpeed;
        public static ConfigEntry<float> LevitateLowSpeed;
        public static ConfigEntry<float> LevitateStamina;
        public static ConfigEntry<float> ShieldBase;
        public static ConfigEntry<float> ShieldDelay;
        public static ConfigEntry<float> ShieldRate;
        public static ConfigEntry<float> ShieldTextNudge;
        public static ConfigEntry<float> BackgroundTextureOpacity;
        public static ConfigEntry<float> TrackerOffsetX;
        public static ConfigEntry<float> TrackerOffsetY;
        public static ConfigEntry<float> ChestReachStation;
        public static ConfigEntry<float> ChestReachHand;
        public static ConfigEntry<float> ChestBuildReachStation;
        public static ConfigEntry<float> ChestBuildReachHand;
        public static ConfigEntry<bool> GearSkills;
        public static ConfigEntry<float> GearSkillShare;
        public static ConfigEntry<bool> DebugButtons;
        public static ConfigEntry<bool> ShowXpMessages;
        public static ConfigEntry<bool> DumpAssets;
        public static ConfigEntry<bool> RespecFree;
        public static ConfigEntry<bool> DisableVanillaSkills;
        public static ConfigEntry<bool> ServerSync;
        public static ConfigEntry<int> DiagEveryMinutes;

        // Non-gameplay
        public static ConfigEntry<bool> NotifyLevel;
        public static ConfigEntry<bool> NotifyPoints;
        public static ConfigEntry<bool> NotifyDeeds;
        public static ConfigEntry<bool> NotifyCombat;
        public static ConfigEntry<bool> NotifyCraft;
        public static ConfigEntry<bool> EnemyAilmentHud;
        public static ConfigEntry<bool> EnemyStatusHud;
        public static ConfigEntry<bool> AllyPlayerGreen;
        public static ConfigEntry<bool> EnemyHealthNumbers;
        public static ConfigEntry<bool> CustomMapIcons;
        public static ConfigEntry<bool> ShareQuickMarks;
        public static ConfigEntry<bool> MapMarkNames;
        public static ConfigEntry<float> EnemyStatusScale;
        public static ConfigEntry<float> EnemyBarScale;
        public static ConfigEntry<float> EnemyNumberScale;
        public static ConfigEntry<float> TooltipDelay;
        public static ConfigEntry<bool> ShowGateStatus;
        public static ConfigEntry<bool> ShowPersistentStatuses;
        public static ConfigEntry<float> ShieldRateFlat;
        // Read by other parts where set; unset, each reader keeps its own default.
        public static ConfigEntry<bool> ClassAmbience, EnemyArmourNumbers, EnemyAuraRadius, ShortNumbers, ShowProfessions, VeilMotion;
        public static ConfigEntry<ItemTooltip.Layout> ItemTooltipStyle;
        public static ConfigEntry<VanillaStatusView> VanillaStatuses;

        private static Plugin instance;
        public static void SaveConfig() => instance?.Config.Save();

        private Harmony harmony;

        // ConfigurationManager orders settings by this number; each bind takes the next lower one.
        private static int order = 100;
        private ConfigEntry<T> Cfg<T>(string section, string key, T value, string description, AcceptableValueBase range = null)
        {
            var attributes = new ConfigurationManagerAttributes { Order = order-- };
            return RuntimeSettings.Bind<T>(Config, section, key, value,
                new ConfigDescription(description, range, attributes));
        }

        static Plugin()
        {
            // The settings file is named after the GUID; an old file under the earlier GUID is moved over once.
            try
            {
                string dir = BepInEx.Paths.ConfigPath;
                string old = System.IO.Path.Combine(dir, "modder.valheim.passivetree.cfg");
                string cur = System.IO.Path.Combine(dir, GUID + ".cfg");
                if (System.IO.File.Exists(old) && !System.IO.File.Exists(cur)) System.IO.File.Move(old, cur);
            }
            catch { }
        }

        // Copies the value of a removed setting from the file's orphaned entries onto its new setting,
        // then drops the orphan so the next save does not write it again.
        private void MoveSetting<T>(string oldKey, string section, string newKey, T kind)
        {
            try
            {
            var d = new ConfigDefinition("10. Creature rarity", oldKey);
            var dict = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config)
                       as System.Collections.Generic.IDictionary<ConfigDefinition, string>;
            if (dict == null || !dict.TryGetValue(d, out string raw) || string.IsNullOrEmpty(raw)) return;
            object typed = null;
            if (kind is bool)
            {
                if (bool.TryParse(raw, out bool v)) typed = v;
            }
            else if (kind is int)
            {
                if (int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int v)) typed = v;
            }
            else if (kind is float && float.TryParse(raw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float v)) typed = v;
            if (typed == null) return;
            Config.Bind(section, newKey, (T)typed, (ConfigDescription)null).Value = (T)typed;
            dict.Remove(d);
            }
            catch
            {
            }
        }

        private void MoveBiomeLevels(string section)
        {
            try
            {
            var d = new ConfigDefinition(section, "Biome levels");
            var dict = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config)
                       as System.Collections.Generic.IDictionary<ConfigDefinition, string>;
            if (dict == null || !dict.TryGetValue(d, out string raw)) return;
            dict.Remove(d);
            if (!string.IsNullOrWhiteSpace(raw) && raw.Trim() != (string)RecommendedLevels.DefaultValue)
            {
                RecommendedLevels.Value = raw.Trim();
                Log.LogInfo("Config: \"Biome levels\" is now \"Recommended player levels\" and only moves the experience penalty; biome levels are fixed.");
            }
            Config.Save();
            }
            catch { }
        }

        // Old point defaults that were never changed by hand move to the current ones, once.
        public static void MoveOldPointDefaults()
        {
            if (ConfigVersion.Value >= PointDefaultsMoved) return;
            if (PointsPerBoss.Value == 5) PointsPerBoss.Value = 4;
            if (PointsPerMonolith.Value == 5) PointsPerMonolith.Value = 3;
            if (MaxDungeonsCounted.Value == 50) MaxDungeonsCounted.Value = 36;
            if (MaxRunesCounted.Value == 50) MaxRunesCounted.Value = 80;
            if (DungeonsPerKind.Value == 10) DungeonsPerKind.Value = 8;
            if (EurekaPoints.Value == 20) EurekaPoints.Value = 10;
            ConfigVersion.Value = PointDefaultsMoved;
        }

        public static int PointsForLevels(int levels, ConfigEntry<float> perLevel)
        {
            if (levels <= 0) return 0;
            float rate = perLevel?.Value ?? 1f;
            if (float.IsNaN(rate) || float.IsInfinity(rate)) rate = 1f;
            rate = Mathf.Clamp(rate, Plugin.MinPointsPerLevel, 10f);
            return (int)Math.Floor(levels * rate + 0.0001d);
        }

        public static bool Veteran { get; private set; }

        // Debug points count on a server or host, and for an admin on a client.
        public static bool DebugAllowed
        {
            get
            {
                var net = ZNet.instance;
                if (net == null || net.IsServer()) return true;
                if (Time.frameCount != debugFrame)
                {
                    debugFrame = Time.frameCount;
                    try { debugAllowed = net.LocalPlayerIsAdminOrHost(); } catch { debugAllowed = false; }
                }
            return debugAllowed;
            }
        }

        public static int DebugPointsNow => DebugAllowed ? (DebugPoints?.Value ?? 0) : 0;
        public static int DebugCraftPointsNow => DebugAllowed ? (DebugCraftPoints?.Value ?? 0) : 0;

        public static int TreePointsForLevels(int levels) => PointsForLevels(levels, PointsPerLevel);
        public static int CraftPointsForLevels(int levels) => PointsForLevels(levels, CraftPointsPerLevel);

        private static int debugFrame = -1;
        private static bool debugAllowed;
        private static readonly HashSet<string> toldOnce = new HashSet<string>();

        private void Awake()
        {
            Log = base.Logger;
            instance = this;
            Veteran = File.Exists(Config.ConfigFilePath);
            BuildLibrary.Watch();
            Subclasses.DeclareGates();
            ProgressAwards.Bind(Config);
            EnemyDifficulty.Bind(Config);
            CreatureRarity.Bind(Config);
            CriticalHits.Bind(Config);
            EquipmentDefences.Bind(Config);
            SpawnDensity.Bind(Config);
            DisabledTalents.Bind(Config);
            CraftProfessionRates.Bind(Config);
            WorldChests.Bind(Config);
            Loot.LootSystem.Bind(Config);
            CompatModes.Bind(Config);
            Conveniences.PortalOre.Bind(Config);
            MeleeAim.Bind(Config);
            WebConfig.Bind(Config);
            TreeValues.Bind(Config);
            TreeRemote.Bind(Config);

            WildSowingEnabled = Cfg("1. Balance", "Wild sowing", true,
                "Adds saplings for wild growth (berries, mushrooms, herbs) to the cultivator: they are planted from the plant's own seed (Forager mastery Cuttings). It clones the game's own sapling to do it, which is why it can be turned off: if anything ever goes wrong with planting, this switch takes the whole thing out.");
            PortalOreAnyTime = Cfg("1. Balance", "Ore through portals: no boss required", false,
                "With the ore-through-portals choice taken, metal passes portals from the start, without waiting for the boss of its biome. The portal still takes its 25%, and items the game never lets through - eggs and the like - still do not pass.");
            PortalAnything = Cfg("1. Balance", "Ore through portals: carry anything", false,
                "Goes a step further than the setting above: with the ore-through-portals choice taken, a portal carries everything the game normally refuses, not only metal. The portal still takes its 25% of what it carried.");
            ConvenienceMastery = Cfg("1. Balance", "Convenience mastery", true,
                "The convenience mastery - doors from the shoulder, crafting from nearby chests, sleeping by a fire and the rest - is the one place where the tree changes how the game is played rather than how hard it hits. Turned off, those choices are gone from every convenience mastery and only the +2 to all attributes remains, so the points are still worth spending. Whoever took a removed choice gets the point back.");
            Masteries.ConvenienceOn = ConvenienceMastery.Value;
            ConvenienceMastery.SettingChanged += (s, e) =>
            { Masteries.ConvenienceOn = ConvenienceMastery.Value; RebuildTree(true); };
            ConsoleEnabled = Cfg("1. Balance", "Enable the game console", false,
                "Opens Valheim's own console (F5) without the -console launch option, which a mod manager cannot pass on. The mod's own commands live there: pt_diag, pt_broke, pt_loc and a few more.");
            PointsPerMonolith = Cfg("1. Balance", "Points per rune monolith", 3,
                "Tree points for each credited rune monolith. The recipient setting selects the acting character, nearby players or everyone currently online. Each character receives credit once; joining later grants no past achievements.",
                new AcceptableValueRange<int>(0, 10));
            Effects.StaggerVanilla = Cfg("1. Balance", "Vanilla stagger share", 0.2f,
                "How much of the game's own stagger build-up a weapon carries before the tree. The tree's stagger nodes add on top: about three quarters of them bring a heavy weapon back to the game's own figure.",
                new AcceptableValueRange<float>(MinPointsPerLevel, 1f));
            DamageNet.LeechRate = Cfg("1. Balance", "Leech rate per instance", 0.02f,
                "How fast one instance of leech gives back what it drew, as a share of maximum health per second. Every hit starts its own instance.",
                new AcceptableValueRange<float>(0.001f, 1f));
            DamageNet.LeechCap = Cfg("1. Balance", "Leech recovery ceiling", 0.2f,
                "The most all leech instances together can restore per second, as a share of maximum health. Leech stops at full health.",
                new AcceptableValueRange<float>(MinPointsPerLevel, 1f));
            MonolithGuardCount = Cfg("1. Balance", "Guards per monolith wave", 4,
                "How many guards a single wave of the monolith siege brings, for one player. Each further player standing by the stone adds three quarters of that again, counted when the arena closes. Zero: no fight at all, walk up and drain the stone.");
            MonolithSiegeSeconds = Cfg("1. Balance", "Monolith siege seconds", 100,
                "Survival duration from the Black Forest onward. Meadows use up to 80 seconds, never exceeding this setting. Killing the complete planned roster ends the siege early; at the time limit all remaining guards vanish without loot.",
                new AcceptableValueRange<int>(20, 600));
            MonolithWaveSeconds = Cfg("1. Balance", "Monolith wave seconds", 10f,
                "How often a wave rises during the siege.",
                new AcceptableValueRange<float>(2f, 60f));
            MonolithApart = Cfg("1. Balance", "Metres between rune monoliths", 600,
                "How far apart monoliths stand, at least. Raise it and the world holds fewer of them: places that do not fit are simply not used.",
                new AcceptableValueRange<int>(100, 3000));
            MonolithCount = Cfg("1. Balance", "Rune monoliths in the world", 30,
                "How many rune monoliths the world holds. Their places are derived from the world seed, so the same world always puts them in the same spots - on a fresh world and on a lived-in one alike. Lowering it removes the extra stones from a lived-in world (the first ones of the seed stay; a stone someone stands at is left alone).",
                new AcceptableValueRange<int>(0, 500));
            MaxMonolithsCounted = Cfg("1. Balance", "Monoliths counted at most", 12,
                "How many monoliths can pay one character. Fewer than the world holds on purpose: not everyone walks the whole map, and the extra stones are there for whoever comes from another side - or for the next character.",
                new AcceptableValueRange<int>(0, 1000));
            MonolithLootShare = Cfg("1. Balance", "Monolith loot share", 0.35f,
                "Share of the loot that bursts out of a cleared rune monolith (the guards' drops and their biome bonus): 1 is all of it, 0.35 a bit over a third. The First Warden's Visage is not cut.",
                new AcceptableValueRange<float>(0f, 2f));
            PointsPerRune = Cfg("1. Balance", "Points per runestone read", 0,
                "Retired: runestones no longer give points (rune monoliths do), whatever this is set to.",
                new AcceptableValueRange<int>(0, 10));
            MaxDungeonsCounted = Cfg("1. Balance", "Dungeons counted at most", 36,
                "A world can hold more than a thousand dungeons; past this many, clearing one stops paying. Keeps a long-lived world from handing out more points than the tree was built for.",
                new AcceptableValueRange<int>(0, 5000));
            MaxRunesCounted = Cfg("1. Balance", "Runestones counted at most", 80,
                "How many runestones read in the world pay craft points at most; past this many, a stone stops paying.",
                new AcceptableValueRange<int>(0, 5000));
            RuneCraftPerBiome = Cfg("1. Balance", "Runestone craft points per biome", 10,
                "Most craft points runestones of one biome can give; stones past it in that biome stop paying. 0 removes the limit.",
                new AcceptableValueRange<int>(0, 1000));
            DungeonsPerKind = Cfg("1. Balance", "Dungeons counted per kind", 8,
                "How many cleared dungeons of one kind (burial chambers, sunken crypts, frost caves, infested mines, putrid holes, Morkhalla, winding tunnels, troll caves) can pay. Beyond this that kind stops counting. 0 removes the limit.",
                new AcceptableValueRange<int>(0, 100));
            DungeonsPerPoint = Cfg("1. Balance", "Dungeons per point", 1,
                "How many cleared dungeons it takes to earn the points below. The default 1 pays for every dungeon cleared.",
                new AcceptableValueRange<int>(1, 20));
            PointsPerDungeon = Cfg("1. Balance", "Points per cleared dungeon", 1,
                "Points a character gains for each credited dungeon clear - all enemies dead, all spawners gone. Saved on that character across worlds; joining another server grants no inherited clears. 0 turns it off.",
                new AcceptableValueRange<int>(0, 10));
            DungeonLocations = Cfg("1. Balance", "Dungeon locations",
                "Crypt2,Crypt3,Crypt4,SunkenCrypt4,MountainCave02,Mistlands_DvergrTownEntrance1,Mistlands_DvergrTownEntrance2,MorgenHole1,MorgenHole2,MorgenHole3",
                "Location prefabs counted as dungeons for the total shown in the window (comma-separated).");
            PointsPerBoss = Cfg("1. Balance", "Points per slain boss", 4,
                "Points a character gains for each credited boss victory. Victories are saved on that character across worlds; joining a progressed server grants no inherited victories. 0 turns it off.",
                new AcceptableValueRange<int>(0, 20));
            BossKeys = Cfg("1. Balance", "Boss keys",
                "defeated_eikthyr,defeated_gdking,defeated_bonemass,defeated_dragon,defeated_goblinking,defeated_queen,defeated_fader,defeated_frozenking,defeated_mistmother,defeated_rungard,defeated_morgrim",
                "The world keys the game sets when a boss dies, one per boss (comma-separated).");
            GlancingEnabled = Cfg("1. Balance", "Glancing blows", true,
                "A chance for an incoming hit to land badly and do less damage.");
            GlancingBase = Cfg("1. Balance", "Glancing blow chance for everyone", 0.25f,
                "Chance every character has before any nodes. 0 makes it something only the tree grants.",
                new AcceptableValueRange<float>(0f, 1f));
            GlancingCut = Cfg("1. Balance", "Glancing blow reduction", 0.35f,
                "How much damage a glancing blow takes off.",
                new AcceptableValueRange<float>(0.05f, 0.9f));
            ShieldEnabled = Cfg("1. Balance", "Energy shield", true,
                "A layer in front of health: damage spends the shield first, and it recharges after a lull. Shown as a blue sliver over the health bar.");
            ChestReachStation = Cfg("1. Balance", "Chest reach at a workbench", 0f,
                "How far the \"craft from nearby chests\" node reaches around a workbench, in metres. 0 keeps the workbench's own building circle - the distance the game already draws and the player already knows.",
                new AcceptableValueRange<float>(0f, 64f));
            ChestReachHand = Cfg("1. Balance", "Chest reach without a workbench", 10f,
                "The same reach when crafting away from any workbench: the circle is drawn around the player.",
                new AcceptableValueRange<float>(2f, 64f));
            ChestBuildReachStation = Cfg("1. Balance", "Build chest reach at a workbench", 0f,
                "How far building from nearby chests and carts reaches around the workbench whose area you build in, in metres. 0 uses the crafting reach above. A workbench's own radius (Shift + wheel while looking at it) wins over both.",
                new AcceptableValueRange<float>(0f, 64f));
            ChestBuildReachHand = Cfg("1. Balance", "Build chest reach without a workbench", 0f,
                "The same reach when building away from any workbench: the circle is around the player. 0 uses the crafting reach.",
                new AcceptableValueRange<float>(0f, 64f));
            ShieldBase = Cfg("1. Balance", "Energy shield for everyone", 0f,
                "Shield every character has before any nodes. 0 means the shield is something only the tree grants, which is how it is meant to be played; raise it to hand everyone one.",
                new AcceptableValueRange<float>(0f, 500f));
            ConfigVersion = Cfg("6. Debug", "Config version", 0,
                "Bookkeeping for one-time fixes to old settings. Do not edit.", null);
            // Only an old default is replaced; a value someone chose explicitly is theirs to keep.
            if (ConfigVersion.Value < 1)
            {
                if (Mathf.Approximately(ShieldBase.Value, 40f))
                {
                    ShieldBase.Value = 0f;
                    Log.LogInfo("Config: \"Energy shield for everyone\" was left at the old default of 40 and is now 0 - the shield comes from the tree. Set it back by hand if you want everyone to have one.");
                }
                ConfigVersion.Value = 1;
            }
            if (ConfigVersion.Value < 2)
            {
                if (DungeonsPerPoint.Value == 3)
                {
                    DungeonsPerPoint.Value = 1;
                }
                ConfigVersion.Value = 2;
            }
            BackgroundTextureOpacity = Cfg("5. Controls", "Tree painted background opacity", 0.42f,
                "Opacity of the stationary painted metal behind the tree. 0 uses only the dark base. This replaces the old carved-stone brightness setting.",
                new AcceptableValueRange<float>(0f, 1f));
            ShieldTextNudge = Cfg("5. Controls", "Rune shield figure offset", 0f,
                "How far the rune shield's figure sits from the middle of its own bar, across it. 0 keeps it on the bar; move it aside if the figure crowds a narrow health bar.",
                new AcceptableValueRange<float>(-80f, 80f));
            TrackerOffsetX = Cfg("5. Controls", "Task tracker offset X", 0f,
                "Moves the followed-tasks panel sideways from its place under the hotbar, in screen pixels. You can also drag the panel with the mouse while the inventory is open.",
                new AcceptableValueRange<float>(-4000f, 4000f));
            TrackerOffsetY = Cfg("5. Controls", "Task tracker offset Y", 0f,
                "Moves the followed-tasks panel up (positive) or down (negative) from its place under the hotbar, in screen pixels.",
                new AcceptableValueRange<float>(-4000f, 4000f));
            ShieldRunes = Cfg("5. Controls", "Rune shield effects", true,
                "Runes drifting inside the shield layer and knocked off it when it takes a hit. Off leaves the plain glass plate over the health bar - one less thing drawn every frame.");
            HudBarCap = Cfg("5. Controls", "Bar length cap", 300f,
                "Health, stamina and eitr bars grow like vanilla up to this maximum, then keep their length; the number keeps growing. Without it the tree makes the bars run across half the screen.",
                new AcceptableValueRange<float>(50f, 2000f));
            HudAlwaysStamina = Cfg("5. Controls", "Always show stamina bar", false,
                "Keep the stamina bar on screen even when it is full.");
            HudAlwaysEitr = Cfg("5. Controls", "Always show eitr bar", false,
                "Keep the eitr bar on screen even when it is full.");
            HudReservedEitr = Cfg("5. Controls", "Always show reserved eitr", true,
                "While minions hold eitr, the eitr bar stays on screen and shows the held part at its end.");
            ShieldDelay = Cfg("1. Balance", "Shield recharge delay", 5f,
                "Seconds without taking damage before the shield starts coming back.",
                new AcceptableValueRange<float>(0.5f, 30f));
            ShieldRate = Cfg("1. Balance", "Shield recharge per second", 0.2f,
                "Share of the full shield restored each second once it starts.",
                new AcceptableValueRange<float>(MinPointsPerLevel, 2f));
            ShieldRateFlat = Cfg("1. Balance", "Shield recharge flat per second", 0f,
                "Shield restored each second once it starts, on top of the share above.",
                new AcceptableValueRange<float>(0f, 100f));
            LevitateEnabled = Cfg("1. Balance", "Levitation", true,
                "Hold jump to lift off and hover, moving through the air while stamina drains. A tap is still a jump.");
            LevitateHeight = Cfg("1. Balance", "Levitation height", 3.5f,
                "How far above the ground the hover settles, in metres.",
                new AcceptableValueRange<float>(1f, 20f));
            LevitateHighSpeed = Cfg("1. Balance", "Levitation speed high", 0.2f,
                "Share of your ordinary running speed while hovering high. 0.2 means eighty percent slower.",
                new AcceptableValueRange<float>(0.05f, 2f));
            LevitateLowSpeed = Cfg("1. Balance", "Levitation speed low", 1f,
                "Share of your ordinary running speed in low flight, held with the run key.",
                new AcceptableValueRange<float>(0.05f, 3f));
            LevitateStamina = Cfg("1. Balance", "Levitation stamina per second", 8f,
                "Stamina spent for every second of hovering.",
                new AcceptableValueRange<float>(0.5f, 50f));
            TreePower = Cfg("1. Balance", "Tree power", 1.0f,
                "Multiplier for the tree's flat and increased bonuses. 1.0 is as designed, 0.5 is half as strong, 2.0 is twice as strong. Multipliers (x) and node drawbacks are not changed. No bonus ever drops below +1% (or +1 for flat values).",
                new AcceptableValueRange<float>(0.1f, 5.0f));

            XpMultiplier = Cfg("2. Experience and levels", "Experience multiplier", 1.0f,
                "All experience gained is multiplied by this. Lower is a slow, careful progression, higher is a fast one.",
                new AcceptableValueRange<float>(0.05f, 20f));
            CombatXpMultiplier = Cfg("2. Experience and levels", "Combat experience multiplier", 1.0f,
                "Additional multiplier for combat actions and kills, including shared combat experience. Multiplies the global experience setting.",
                new AcceptableValueRange<float>(0f, 10f));
            WorkXpMultiplier = Cfg("2. Experience and levels", "Work experience multiplier", 1.0f,
                "Additional multiplier for gathering, harvesting, crafting and building. Movement and exploration use only the global multiplier.",
                new AcceptableValueRange<float>(0f, 10f));
            TravelXpMultiplier = Cfg("2. Experience and levels", "Travel experience multiplier", 1.0f,
                "Additional multiplier for running, swimming, jumping, sneaking and map exploration. Multiplies global experience; movement also retains its separate base action share.",
                new AcceptableValueRange<float>(0f, 10f));

            PointsPerLevel = Cfg("2. Experience and levels", "Points per level", 1.0f,
                "How many tree points the player gets for each new level. Fractions accumulate: 1.5 gives 3 points every 2 levels, 0.5 gives a point every second level.",
                new AcceptableValueRange<float>(MinPointsPerLevel, 10f));
            CraftPointsPerLevel = Cfg("2. Experience and levels", "Craft points per level", 1.0f,
                "How many craft tree points the player gets for each new craft level. Fractions accumulate like \"Points per level\". Craft levels come from peaceful work: gathering, mining, chopping, building, crafting, exploring and travelling.",
                new AcceptableValueRange<float>(MinPointsPerLevel, 10f));
            CraftPointsPerRune = Cfg("2. Experience and levels", "Craft points per runestone read", 1,
                "Craft tree points a character gets for each personally read runestone (rune monoliths are separate). Capped by 'Runestones counted at most'. 0 turns it off.",
                new AcceptableValueRange<int>(0, 10));
            CraftAreaPoints = Cfg("2. Experience and levels", "Craft points per revealed area", 0,
                "Craft points granted for each craft-tree area revealed (an area opens when a path node leading into it is taken). 0 turns it off.",
                new AcceptableValueRange<int>(0, 10));
            CraftLevelPoints = Cfg("2. Experience and levels", "Craft points from levels", 250,
                "Most craft points a character can earn from craft levels. Craft levels stop at this number.",
                new AcceptableValueRange<int>(0, 1000));
            EurekaStartChance = Cfg("2. Experience and levels", "Eureka starting chance", 0.01f,
                "Chance of the first Eureka discovery in a profession per craft action that gives craft experience. It falls with each discovery in that profession down to 'Eureka minimum chance' by the 7th. 0.01 is 1%.",
                new AcceptableValueRange<float>(0f, 0.2f));
            EurekaChance = Cfg("2. Experience and levels", "Eureka minimum chance", 0.001f,
                "Eureka chance per craft action from the 7th discovery in a profession on. 0.001 is 0.1%.",
                new AcceptableValueRange<float>(0f, 0.1f));
            EurekaPoints = Cfg("2. Experience and levels", "Eureka points per profession", 10,
                "Most craft points a character can get from Eureka discoveries in each profession.",
                new AcceptableValueRange<int>(0, 200));
            CraftTaskPoints = Cfg("2. Experience and levels", "Craft points from tasks", 150,
                "Most craft points a character can earn from profession tasks (one per task). Once reached, no more tasks are given; raise it and tasks come back.",
                new AcceptableValueRange<int>(0, 1000));
            CraftXpMultiplier = Cfg("2. Experience and levels", "Craft XP multiplier", 0.75f,
                "Multiplier for the craft scale: how fast peaceful work fills craft levels.",
                new AcceptableValueRange<float>(0f, 20f));
            MaxLevel = Cfg("2. Experience and levels", "Maximum level", 200,
                "The level a character stops at, and therefore the size of a finished build: at the default of 200 that is 199 points with one point per level. Lowering it later takes the excess levels back.",
                new AcceptableValueRange<int>(10, 1000));
            LevelBaseXp = Cfg("2. Experience and levels", "Experience for level two", 20.7f,
                "Experience to the next level = this number x level ^ curve exponent. Set so that the last level arrives about a third into the Ashlands - a biome and a half before the end of the world - while a band of a biome still costs about seven hundred kills of a local. Raise it and the cap moves later, lower it and it moves earlier; the biome ladder below has to move with it.",
                new AcceptableValueRange<float>(5f, 2000f));
            LevelExponent = Cfg("2. Experience and levels", "Level curve exponent", 1.1f,
                "How steeply levels get more expensive. Below 1.0 late levels cost less than linear growth, 1.0 is linear, 2.0 is very steep.",
                new AcceptableValueRange<float>(0.5f, 3f));
            RecommendedLevels = Cfg("2. Experience and levels", "Recommended player levels",
                "Meadows:1,BlackForest:19,Swamp:43,Mountain:77,Plains:97,Mistlands:130,AshLands:181,DeepNorth:246,Ocean:130",
                "Recommended player level for each biome, as name:level pairs. It only moves the experience penalty: full experience lasts until the next biome's recommended level plus any forgiven levels, then fades. Creature levels, item levels and loot do not change with it.");
            MoveBiomeLevels("2. Experience and levels");
            BiomeXpGrace = Cfg("2. Experience and levels", "Biome levels forgiven", 0,
                "Extra full-experience levels after the next biome entry level. Zero starts the fade at that boundary.",
                new AcceptableValueRange<int>(0, 50));
            BiomeXpFullGap = Cfg("2. Experience and levels", "Biome gap at the floor", 10,
                "How many levels beyond the next biome entry bring experience down to the share below. Between the forgiven levels and this one it fades smoothly.",
                new AcceptableValueRange<int>(1, 100));
            BiomeXpFloor = Cfg("2. Experience and levels", "Biome experience floor", 0.05f,
                "What share of experience is left at that gap, and never less. 1 turns the whole thing off.",
                new AcceptableValueRange<float>(MinPointsPerLevel, 1f));
            DeathXpLossPct = Cfg("2. Experience and levels", "Experience lost on death", 0.1f,
                "How much is lost on death, in levels. The fraction is a share of one level's experience (0.5 = half the experience needed for the next level, never below the start of the current level); the whole part is whole levels lost, and tree points above what is left are refunded (7 = exactly seven levels). 0 loses nothing.",
                new AcceptableValueRange<float>(0f, 10f));
            XpPerSkillGain = Cfg("2. Experience and levels", "Experience for actions", 3f,
                "Multiplier for experience from anything that would raise a vanilla skill: fighting, running, swimming, chopping, building.",
                new AcceptableValueRange<float>(0f, 20f));
            MovementXpShare = Cfg("2. Experience and levels", "Experience for moving", 0.05f,
                "What a second of running, swimming, jumping or sneaking is worth, as a share of \"Experience for actions\". These rise on a timer while you hold a key, not per action, and the ground you cover is already paid for by exploring the map. 0 means moving earns nothing.",
                new AcceptableValueRange<float>(0f, 1f));
            PeacefulXpShare = Cfg("2. Experience and levels", "Peaceful share of a level", 1f,
                "How much of a level peaceful work - gathering, chopping, building, cooking, travelling - can fill at full value. Past that it keeps paying at the tail rate below. 1 removes the limit.",
                new AcceptableValueRange<float>(0f, 1f));
            PeacefulXpTail = Cfg("2. Experience and levels", "Peaceful tail rate", 0.1f,
                "What peaceful work is worth once its share of the level is filled. Not zero on purpose: a peaceful player keeps going, just no longer faster than a fighting one.",
                new AcceptableValueRange<float>(0f, 1f));
            KillXpPerHealth = Cfg("2. Experience and levels", "Experience per kill", 0.4f,
                "Experience per kill = target's maximum health x this number x (1 + 0.25 x (target level - 1)).",
                new AcceptableValueRange<float>(0f, 5f));
            BossXpMultiplier = Cfg("2. Experience and levels", "Boss experience multiplier", 1f,
                "How many times more experience a boss gives than a regular enemy of the same health. Experience already follows the target's health, and a boss has tens of times more, so this multiplies what is counted twice.",
                new AcceptableValueRange<float>(1f, 50f));
            PickXp = Cfg("2. Experience and levels", "Experience for picking", 3f,
                "Experience for taking berries, mushrooms, flowers and the like off what they grow on, before the biome multiplier below.",
                new AcceptableValueRange<float>(0f, 50f));
            HarvestXpPerHealth = Cfg("2. Experience and levels", "Experience per harvested health", 0.05f,
                "Experience when a tree or a vein is finally brought down = its full health x this number x the biome multiplier. A birch is worth little and an ancient tree a lot, without counting the swings.",
                new AcceptableValueRange<float>(0f, 5f));
            StarXpBonus = Cfg("2. Experience and levels", "Experience per star", 0.5f,
                "Experience for a creature = its base experience x (1 + this x its stars). At 0.5 a one-star creature gives 1.5 times a plain one, a two-star twice, a ten-star six times.",
                new AcceptableValueRange<float>(0f, 10f));
            BuildXp = Cfg("2. Experience and levels", "Experience per build", 0f,
                "Experience for each piece placed.",
                new AcceptableValueRange<float>(0f, 50f));
            NightXpBonus = Cfg("2. Experience and levels", "Night experience bonus", 0.5f,
                "Extra experience from everything while it is night, on top of whatever the tree gives for the night. 0.5 is half again. Players are told when the night begins and when it ends. 0 turns it off.",
                new AcceptableValueRange<float>(0f, 5f));
            SplitDamageNumbers = Cfg("5. Controls", "Damage numbers by type", true,
                "Show what each kind of damage did as its own number in its own colour - the physical part as usual, and fire, frost, lightning, poison and spirit beside it.");
            ShareXp = Cfg("2. Experience and levels", "Share combat experience", true,
                "Experience for kills and blows is divided equally between nearby players, then each share goes through its owner's bonuses. This gives every participant credit without multiplying the group's total experience. Picking, building, felling and exploring stay with whoever did them.");
            ShareXpRadius = Cfg("2. Experience and levels", "Shared experience radius", 40f,
                "How near a player has to be to share in a fight, in metres.",
                new AcceptableValueRange<float>(0f, 500f));
            ExploreXpPerPixel = Cfg("2. Experience and levels", "Experience for exploring", 0.02f,
                "Experience for each newly revealed patch of the map.",
                new AcceptableValueRange<float>(0f, 1f));

            DisableVanillaSkills = Cfg("3. Skills", "Disable vanilla progression", true,
                "On: Valheim's skills freeze at the level below and all of their growth turns into tree experience. Off: skills grow as in the original and the tree works on top of them.");
            BaseSkillLevel = Cfg("3. Skills", "Frozen skill level", 0f,
                "The level every vanilla skill is held at while its progression is disabled. It is 0 on purpose: the tree is meant to be the only thing that makes a character stronger, and any other level hands out a slice of Valheim's own skill curve for free (at 50 a hit lands for 70% of the weapon instead of 40%).",
                new AcceptableValueRange<float>(0f, 100f));

            // Gear sets may carry bonuses to skills; while skills are frozen they count at a share.
            GearSkills = Cfg("3. Skills", "Skills from gear", true,
                "While skills are frozen: on, the skill bonuses of worn gear and its set effects still count (a set with +15 to bows gives bows 15, times the share below). Off, every skill stays at the frozen level.");
            GearSkillShare = Cfg("3. Skills", "Skills from gear share", 0.5f,
                "How much of a gear skill bonus counts while skills are frozen: 0.5 turns +15 into 7.5.",
                new AcceptableValueRange<float>(0f, 2f));

            SkillLimits.Rules = Cfg("2. Experience and levels", "Skill limits", "",
                "Per-skill limits for Valheim's own skills and skills other mods add the vanilla way, set from the in-game world settings (Vanilla skill limits). Comma-separated skill:level pairs; F before the level freezes the skill at that level (Swords:F15,Run:20). A skill never grows above its level; empty means no limits.");
            SkillLimits.Hook();

            if (ConfigVersion.Value < 3) ConfigVersion.Value = 3;
            if (ConfigVersion.Value < 4)
            {
                if (MaxLevel.Value == 150) { MaxLevel.Value = 200; Log.LogInfo("Config: \"Maximum level\" was left at the old default of 150 and is now 200. Set it back by hand if you want 150."); }
                ConfigVersion.Value = 4;
            }
            if (ConfigVersion.Value < 5)
            {
                if (SpawnDensity.Density != null && Mathf.Approximately(SpawnDensity.Density.Value, 1.1f))
                {
                    SpawnDensity.Density.Value = 1.2f;
                    Log.LogInfo("Config: \"Creature density\" was left at the old default of 1.1 and is now 1.2. Set it back by hand if you want 1.1.");
                }
                ConfigVersion.Value = 5;
            }

            DifficultyPreset.Bind(Config);

            RespecCostPerPoint = Cfg("4. Refunding points", "Cost to refund a point", 10,
                "How many coins it costs to take one allocated point back.",
                new AcceptableValueRange<int>(0, 500));
            RespecFree = Cfg("4. Refunding points", "Free refunds", false,
                "Refund points without coins.");

            ToggleKey = Cfg("5. Controls", "Window key", new KeyboardShortcut(KeyCode.P), "Opens and closes the passive tree.");
            MassPlantKey = Cfg("5. Controls", "Mass planting key", new KeyboardShortcut(KeyCode.LeftShift), "Legacy setting; no longer used. Mass planting is active automatically with the mastery and a selected seedling. Q/E selects the anchor; Shift modifies the bed size and spacing.");
            HuginKey = Cfg("5. Controls", "Hugin flight key", new KeyboardShortcut(KeyCode.B), "With a building tool in hand and the Hugin's Flight node, sends the sight aloft and back.");
            QuickMarkKey = Cfg("5. Controls", "Quick mark key", new KeyboardShortcut(KeyCode.Y, KeyCode.LeftShift), "Marks what you are looking at on the map. Needs the Quick Mark mastery.");
            QuickStackKey = Cfg("5. Controls", "Stack nearby key", new KeyboardShortcut(KeyCode.L), "Puts the bag into nearby chests that already hold the same items, without opening them. Needs the Tidy Pack mastery.");
            SortBagKey = Cfg("5. Controls", "Sort bag key", new KeyboardShortcut(KeyCode.K), "Merges stacks and orders the bag. Needs the Tidy Pack mastery.");
            ReloadKey = Cfg("5. Controls", "Reload weapon key", new KeyboardShortcut(KeyCode.R), "Reloads the crossbow in hand even when its magazine is not empty: the loaded shots are dropped (their bolts were never paid) and a normal reload starts. Works only with a crossbow in hand; on the same key as Hide, a crossbow in hand is not put away.");
            QuickStackRange = Cfg("5. Controls", "Quick stack range", 10f, "How far, in metres, the Stack nearby button of the Tidy Pack mastery reaches for chests.",
                new AcceptableValueRange<float>(2f, 30f));
            MassPlantWidth = Cfg("5. Controls", "Mass planting width", 5, "How many plants across the bed is. An odd number centres neatly on the cursor.",
                new AcceptableValueRange<int>(1, 15));
            MassPlantLength = Cfg("5. Controls", "Mass planting length", 5, "How many plants deep the bed is.",
                new AcceptableValueRange<int>(1, 15));
            MassPlantCentreWidth = Cfg("5. Controls", "Mass planting centred across", true,
                "Legacy setting; the active anchor is now selected with Q/E while planting.");
            MassPlantCentreLength = Cfg("5. Controls", "Mass planting centred along", true,
                "Legacy setting; the active anchor is now selected with Q/E while planting.");
            ZoomSpeed = Cfg("5. Controls", "Zoom speed", 1f,
                "How much one wheel notch zooms the tree. 1.0 is about a quarter step; raise it if your mouse reports tiny scroll steps, lower it if the tree jumps too far.",
                new AcceptableValueRange<float>(0.25f, 4f));
            TreeSounds = Cfg("5. Controls", "Tree sounds", true,
                "Play interface sounds when choosing/refunding nodes and the reward horn when gaining a level or new points.");
            HuntTracksForced = Cfg("5. Controls", "Hunt tracks (test)", false,
                "Animal tracks without the tracker node - for testing (pt_tracks).");
            ResourceCellStack = Cfg("5. Controls", "Resource stack size", 250,
                "How big a resource stack grows once its slot passive is taken.");
            ResourceCells = Cfg("5. Controls", "Resource cells", true,
                "Resource slots: the passive makes that resource stack bigger. Yours only.");
            KeepSharedItemData = Cfg("5. Controls", "Keep shared item data", true,
                "Stack size and weight live in one item description shared by every item of that kind. A mod that rewrites them in ItemDrop.Awake rewrites them once per dropped item rather than once per kind, so a multiplier runs away with no ceiling. With this on, the first item of a kind may still be set up by anyone, and later ones leave those two fields alone - the multiplier lands exactly once, as intended. Turn off to let mods have it their way.");
            Gear.Module.Enabled = Cfg("5. Controls", "Equipment system", true,
                "Equipment and tool slots beside the crafting window, the character portrait, appearances and transmog, the purse and the tool bar under the hotbar. Off - the vanilla inventory: everything in those slots goes back to the backpack, what does not fit falls at your feet.");
            Gear.Module.Scenery = Cfg("5. Controls", "Equipment portrait surroundings", true,
                "Show the current surroundings behind the character portrait.");
            Gear.Module.ToolBarOnHud = Cfg("5. Controls", "Equipment tools under hotbar", true,
                "While Alt is held, the filled tool slots show under the hotbar.");
            Gear.Module.CameraFollowsHover = Cfg("5. Controls", "Equipment camera follows hover", true,
                "The character preview in the equipment window turns and zooms to where the item under the cursor is worn. Off - it always shows the whole character.");
            Gear.Module.ToolCells = Cfg("5. Controls", "Equipment tool slots", true,
                "The row of tool slots in the equipment window (any tool in any slot, used with Alt + number). Off - the row is hidden, its hotkeys do nothing and the tools in it go back to the backpack.");
            // Food belt: one key per belt slot.
            Gear.Module.FoodKeys = new[]
            {
                Cfg("5. Controls", "Equipment food 1", new KeyboardShortcut(KeyCode.Z, KeyCode.LeftShift), "Eat the food in belt slot 1."),
                Cfg("5. Controls", "Equipment food 2", new KeyboardShortcut(KeyCode.X, KeyCode.LeftShift), "Eat the food in belt slot 2."),
                Cfg("5. Controls", "Equipment food 3", new KeyboardShortcut(KeyCode.C, KeyCode.LeftShift), "Eat the food in belt slot 3."),
            };
            // Potion belt: one key per belt potion slot.
            Gear.Module.PotionKeys = new[]
            {
                Cfg("5. Controls", "Equipment potion 1", new KeyboardShortcut(KeyCode.V, KeyCode.LeftShift), "Drink the potion in belt potion slot 1."),
                Cfg("5. Controls", "Equipment potion 2", new KeyboardShortcut(KeyCode.B, KeyCode.LeftShift), "Drink the potion in belt potion slot 2."),
                Cfg("5. Controls", "Equipment potion 3", new KeyboardShortcut(KeyCode.N, KeyCode.LeftShift), "Drink the potion in belt potion slot 3."),
            };
            Gear.Module.ArrowKey = Cfg("5. Controls", "Equipment next arrows", new KeyboardShortcut(KeyCode.Q, KeyCode.LeftShift), "Ready the next arrows in the quiver.");
            Gear.Module.ToolKeys = new ConfigEntry<KeyboardShortcut>[8];
            for (var slot = 0; slot < 8; slot++)
                Gear.Module.ToolKeys[slot] = Cfg("5. Controls", "Equipment tool " + (slot + 1),
                    new KeyboardShortcut(KeyCode.Alpha1 + slot, KeyCode.LeftAlt),
                    "Use the tool in tool slot " + (slot + 1) + ".");
            // Any change of a bound key is reported at once.
            foreach (var entry in Gear.Module.FoodKeys.Concat(Gear.Module.PotionKeys)
                .Concat(Gear.Module.ToolKeys).Concat(new[] { Gear.Module.ArrowKey }))
                entry.SettingChanged += (_, __) => Selnotix.Api.Pov.Mark("keys");
            CraftByCategory = Cfg("5. Controls", "Crafting list by category", true,
                "The crafting tab lists item categories; picking one shows all its items as a grid where the description was. Off - the plain vanilla list.");
            CraftByCategoryWithOthers = Cfg("5. Controls", "Crafting list by category with other craft mods", false,
                "When InventorySlots or ZenUI is installed (they have their own crafting window), our category grid is off by default. On - use ours anyway; turn off their crafting window then, or the two overlap.");
            LootBeams = Cfg("5. Controls", "Loot beams", true,
                "Items with a rarity lying in the world glow and send up a beam in their rarity colour; unique and legendary ones also send runes up the beam.");
            ReducedMotion = Cfg("5. Controls", "Reduced motion", false,
                "Calmer skill tree effects: jewel zones stop drifting and pulsing and keep only a few still lights.");
            ShowEmptyNodes = Cfg("5. Controls", "Show empty nodes", false,
                "Show tree nodes that do not grant anything yet (no affixes, no mastery options). Hidden by default; a taken node and the tree's skeleton (starts, paths, portals, sockets) always stay. Console: pt_empty.");
            ShowEmptyNodes.SettingChanged += (s, e) => TreeWindow.Rebuild();
            ShowDamagePanel = Cfg("5. Controls", "Damage panel by the tooltip", true,
                "Show, beside a node's tooltip, what it would do to the weapons in your hotbar: damage per hit and damage per second, before and after. A weapon whose swing the game keeps in an animation the panel cannot find is marked with a tilde - its speed is an estimate.");
            TopBarScale = Cfg("5. Controls", "Top bar size", 0.55f, "How large the painted bar at the top of the tree window is drawn. 1 is the size the strip was drawn at, which fills the width of the screen and takes a fifth of its height.",
                new AcceptableValueRange<float>(0.3f, 1.2f));

            EvenMapFog = Cfg("5. Controls", "Even map fog", true,
                "Land someone else's map gave you looks the same as land you walked yourself. The game tints a shared map a different colour, so half the map changes shade after a cartography table.");
            HudEnabled = Cfg("5. Controls", "Level panel on the HUD", true,
                "Show a small panel with your level, the experience bar and unspent points while you play.");
            BuildColors = Cfg("5. Controls", "Shown build colours", UI.BuildColors.Moonlight,
                "Colours of a build shown over the tree from the Builds Manager: its road, and what to add or drop. Pick another set if they are hard to tell from your own allocated passives.");
            ColourVisionMode = Cfg("5. Controls", "Colour vision", ColourVision.Standard,
                "Tree colours for colour blindness: allocated and available passives, a shown build and what to add or drop. Deuteranopia and Protanopia (red-green), Tritanopia (blue-yellow), High contrast.");
            HudCorner = Cfg("5. Controls", "Level panel corner", UI.HudCorner.LeftOfMinimap, "Where the diamond sits. Beside the map it stands under the minimap, next to the status effects; bottom left stands over the health bars.");
            HudScale = Cfg("5. Controls", "Level panel scale", 1f, "Size of the panel.",
                new AcceptableValueRange<float>(0.6f, 2f));
            HudOffset = Cfg("5. Controls", "Level panel offset", new Vector2(0f, 0f),
                "Extra shift of the panel in pixels, if it collides with another mod's HUD.");
            StatusStrip = Cfg("5. Controls", "Status effects strip", true,
                "Show the strip of the mod's own temporary effects above the eitr bar.");
            CustomItemTooltip = Cfg("5. Controls", "Item tooltip layout", true,
                "Lay the item tooltip out in blocks - weight in the corner, a durability bar, damage and stamina side by side - instead of one long list of lines. Everything the game or another mod writes that this layout does not know stays visible at the bottom, line by line. Off: the game's own tooltip, untouched.");
            // The item tooltip is switched on once per machine, even against an earlier choice.
            try
            {
                var owner = "pov.item-tooltip.on-v1";
                if (PlayerPrefs.GetInt(owner, 0) == 0)
                {
                    if (!CustomItemTooltip.Value) { CustomItemTooltip.Value = true; Plugin.Log?.LogInfo("[UI] our item tooltip switched on once (owner 18.10.2026)"); }
                    PlayerPrefs.SetInt(owner, 1);
                    PlayerPrefs.Save();
                }
            }
            catch { }
            TreePause.Bind(Config, DifficultyPreset.MainCategory);
            RarityKit.Bind(Config, "5. Controls");
            RarityHud.Bind(Config, "5. Controls");
            ScentBrightness = Cfg("5. Controls", "Scent trail brightness", 0.5f,
                "How visible the forager's scent trail is: 0 hides it, 1 is the brightest.",
                new AcceptableValueRange<float>(0f, 1f));
            ShowXpMessages = Cfg("5. Controls", "Experience messages", true,
                "Show \"+N experience\" for kills.");
            NotifyLevel = Cfg("5. Controls", "Notify: level up", true,
                "Show the \"Level N! Points available\" notice.");
            NotifyPoints = Cfg("5. Controls", "Notify: points earned", true,
                "Show points earned for bosses, dungeons and rune monoliths.");
            NotifyDeeds = Cfg("5. Controls", "Notify: deeds and ascendancy", true,
                "Show ascendancy-class deed and unlock notices.");
            ShowPersistentStatuses = Cfg("5. Controls", "Effects strip: show permanent statuses", false,
                "Show effects without a duration in the effects strip. Condition statuses show regardless. Display only; bonuses still apply when hidden.");
            ShowGateStatus = Cfg("5. Controls", "Status row: node bonuses in effect", true,
                "One status icon per active condition (at night, airborne, on evade recently...), listing the summed bonuses it turns on. Always-on bonuses never show.");
            NotifyCombat = Cfg("5. Controls", "Notify: combat", true,
                "Show short combat notices: dodge and glancing blow.");
            EnemyAilmentHud = Cfg("5. Controls", "Enemy ailment bar", true,
                "Draw ailments on the enemy health bar itself: build-up appears in the circles below; bar effects start when an ailment activates. Off restores the vanilla health bar; status icons have a separate switch.");
            EnemyHealthNumbers = Cfg("5. Controls", "Enemy health numbers", false,
                "Show an enemy's health as current / max on its health bar, with the creature's armour.");
            TooltipDelay = Cfg("5. Controls", "Tooltip delay", 0.15f,
                "Seconds before an item or interface tooltip opens on hover; the game's own delay is 0.5.",
                new AcceptableValueRange<float>(0f, 0.5f));
            EnemyBarScale = Cfg("5. Controls", "Enemy health bar size", 1f,
                "Size of the health bar above enemies and animals (with its name and stars); 1 is the vanilla size. Boss bars are not affected.",
                new AcceptableValueRange<float>(0.5f, 2.5f));
            EnemyNumberScale = Cfg("5. Controls", "Enemy health number size", 1f,
                "Size of the current / max numbers on the enemy health bar, on top of the bar size.",
                new AcceptableValueRange<float>(0.5f, 2.5f));
            MapSnapDistance = Cfg("5. Controls", "Map mark snapping", 50f,
                "Identical mod marks (Quick Mark, ore/dungeon/chest sight, floating crates) closer than this many metres show as one mark in the middle. 0 turns it off; hidden marks come back.",
                new AcceptableValueRange<float>(0f, 500f));
            MapIconSize = Cfg("5. Controls", "Map icon size", 1f,
                "Size of the mod's own map and minimap icons; 1 (100%) is their default size (120% of the vanilla pin size). Set in the map's own settings (gear on the map).",
                new AcceptableValueRange<float>(0.5f, 2f));
            MapPlayerArrowSize = Cfg("5. Controls", "Map player arrow size", 1f,
                "Size of your own arrow on the map and minimap; 1 (100%) is 120% of the vanilla arrow. Set in the map's own settings (gear on the map).",
                new AcceptableValueRange<float>(0.5f, 2.5f));
            MapOtherPlayersSize = Cfg("5. Controls", "Map other players size", 1f,
                "Size of the other players' arrows on the map and minimap; 1 (100%) is 120% of the vanilla pin. Set in the map's own settings (gear on the map).",
                new AcceptableValueRange<float>(0.5f, 2.5f));
            MapMarkNames = Cfg("5. Controls", "Map mark names", true,
                "Show the names next to the mod's map marks: Quick Mark, sight marks, floating crates. Merged marks always show their count.");
            ShareQuickMarks = Cfg("5. Controls", "Share quick marks", true,
                "Quick Mark map marks (Shift + Y) go to other players through the cartography table and Shared Map. Off keeps them on your own map only.");
            CustomMapIcons = Cfg("5. Controls", "Custom map icons", true,
                "Draw vanilla map and minimap markers (bosses, the start stones, traders, the grave, the bed, players) with the mod's own icons.");
            EnemyStatusHud = Cfg("5. Controls", "Enemy status icons", true,
                "Show the enemy ailment icons independently of the custom health bar.");
            EnemyStatusScale = Cfg("5. Controls", "Enemy status icon scale", 2f,
                "Scale of enemy ailment circles; 2 is twice the original size.",
                new AcceptableValueRange<float>(0.5f, 3f));
            AllyPlayerGreen = Cfg("5. Controls", "Ally player health in green", true,
                "Health bars of other players who are not your PvP enemies are green, like tamed animals. Off keeps the vanilla red.");
            EnemyStatusHud.SettingChanged += (a, b) => AilmentHudBridge.Forget();
            EnemyAilmentHud.SettingChanged += (a, b) => AilmentHudBridge.Forget();
            WalkThroughMinions = Cfg("5. Controls", "Walk through minions", true,
                "Players pass through summoned minions and ballistas - their own and their allies' (not tamed animals, not companions). Off makes them solid again.");
            WalkThroughMinions.SettingChanged += (a, b) => MinionPassThrough.Reset();
            SmoothIcons = Cfg("5. Controls", "Smooth icons", true,
                "Tree, tooltip and inventory icons drawn smaller than their art are smoothed (mipmaps): no jagged edges when zoomed out. Takes effect after a restart.");
            PixelModelTextures = Cfg("5. Controls", "Pixel textures on PoV models", true,
                "PoV's own item models (belts, runes, chisel, veins, monolith) use the game's crisp pixel texture filtering. Off smooths them (bilinear). Applies at once.");
            PixelModelTextures.SettingChanged += (a, b) => ModelSwap.ApplyFilter();
            NotifyCraft = Cfg("5. Controls", "Notify: crafting and building", true,
                "Show crafting and building notices: oils, beds, anchor, building costs, saved resources.");

            if (ConfigVersion.Value < 6)
            {
                HudCorner.Value = UI.HudCorner.LeftOfMinimap;
                ConfigVersion.Value = 6;
                Log.LogInfo("Config: \"Level panel corner\" moved to \"beside the map\" - the new default. Change it in the tree settings.");
            }

            if (ConfigVersion.Value < 7)
            {
                if (Mathf.Approximately(BaseSkillLevel.Value, 50f))
                {
                    BaseSkillLevel.Value = 0f;
                    Log.LogInfo("Config: \"Frozen skill level\" was left at the old default of 50 and is now 0 - the tree is the only source of power. Set it back by hand if you want the old baseline.");
                }
                ConfigVersion.Value = 7;
            }

            if (ConfigVersion.Value < 8) ConfigVersion.Value = 8;

            // The level curve and the biome experience ladder moved together.
            if (ConfigVersion.Value < 9)
            {
                if (MaxLevel.Value == 170) MaxLevel.Value = 200;
                if (Mathf.Approximately(LevelBaseXp.Value, 35f)) LevelBaseXp.Value = 17.5f;
                if (RecommendedLevels.Value == "Meadows:1,BlackForest:14,Swamp:31,Mountain:54,Plains:68,Mistlands:91,AshLands:125,DeepNorth:170,Ocean:91")
                    RecommendedLevels.Value = "Meadows:1,BlackForest:19,Swamp:43,Mountain:77,Plains:97,Mistlands:130,AshLands:181,DeepNorth:246,Ocean:130";
                Log.LogInfo("Config: levels now cost half as much and the biome ladder moved with them - level 200 arrives about a third into the Ashlands instead of deep in the Deep North.");
                ConfigVersion.Value = 9;
            }

            // The enemy profile: untouched old multipliers move to the new ones.
            if (ConfigVersion.Value < 10)
            {
                var old = new[] { 1f, 1.2f, 1.35f, 1.55f, 1.8f, 2f, 2.2f };
                var curved = new[] { 1f, 1.5f, 1.9f, 2.4f, 3f, 3.5f, 4f };
                var dam = new[] { 1f, 1.05f, 1.08f, 1.12f, 1.16f, 1.2f, 1.24f };
                var calmed = new[] { 1f, 1.1f, 1.25f, 1.4f, 1.7f, 2f, 2.3f };
                var names = new[] { "Meadows", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "DeepNorth" };
                int moved = 0;
                for (int i = 0; i < names.Length; i++)
                {
                    var health = Config.Bind("7. Enemy difficulty", names[i] + " health multiplier", curved[i]);
                    if (Mathf.Approximately(health.Value, old[i])) { health.Value = curved[i]; moved++; }
                    var boss = Config.Bind("7. Enemy difficulty", names[i] + " boss health multiplier", curved[i]);
                    if (Mathf.Approximately(boss.Value, old[i])) boss.Value = curved[i];
                    var damage = Config.Bind("7. Enemy difficulty", names[i] + " damage multiplier", calmed[i]);
                    if (Mathf.Approximately(damage.Value, dam[i])) damage.Value = calmed[i];
                }
                if (moved > 0) Log.LogInfo("Config: the enemy profile moved to the one measured in docs/balance-review-2026-09.md - an ordinary creature of its stage now takes about four seconds to kill.");
                ConfigVersion.Value = 10;
            }

            // The rarity settings moved to other sections; their saved values are carried over.
            if (ConfigVersion.Value < 11)
            {
                MoveSetting("Rarity enabled", "7. Enemy difficulty", "Creature rarity enabled", true);
                foreach (var key in new[] { "Rarity chance scale", "Rarity chance at band start",
                    "Rarity grows from", "Rarity peaks at", "Rarity chance ceiling", "Rarity fades from",
                    "Rarity faded by", "Rarity on starred creatures", "Rare share of unusual", "Magic health",
                    "Magic damage", "Rare health", "Rare damage", "Modifier strength" })
                    MoveSetting(key, "7. Enemy difficulty", key, 0f);
                foreach (var key in new[] { "Modifiers on a magic creature", "Modifiers on a rare creature", "Difficulty preset" })
                    MoveSetting(key, "7. Enemy difficulty", key, 0);
                foreach (var key in new[] { "Show rarity overlay", "Tint the creature" })
                    MoveSetting(key, "5. Controls", key, true);
                MoveSetting("Overlay strength", "5. Controls", "Overlay strength", 0f);
                ConfigVersion.Value = 11;
            }

            if (ConfigVersion.Value < 12)
            {
                if (MonolithGuardCount.Value == 10) { MonolithGuardCount.Value = 4; Log.LogInfo("Config: \"Guards per monolith wave\" now counts one wave, not the whole siege, and is 4."); }
                ConfigVersion.Value = 12;
            }

            if (ConfigVersion.Value < 13)
            {
                if (Mathf.Approximately(MonolithWaveSeconds.Value, 8f)) MonolithWaveSeconds.Value = 10f;
                ConfigVersion.Value = 13;
            }

            if (ConfigVersion.Value < 14) ConfigVersion.Value = 14;

            // The measured difficulty profile: only values still on an old default move.
            if (ConfigVersion.Value < 15)
            {
                var old = new[] { new[] { 1f, 1.2f, 1.35f, 1.55f, 1.8f, 2f, 2.2f }, new[] { 1f, 1.2f, 1.95f, 1.55f, 1.8f, 2f, 2.2f } };
                var dam = new[] { new[] { 1f, 1.05f, 1.08f, 1.12f, 1.16f, 1.2f, 1.24f }, new[] { 1f, 1f, 1f, 1f, 1f, 1f, 1f } };
                var curved = new[] { 1f, 1.5f, 1.9f, 2.4f, 3f, 3.5f, 4f };
                var calmed = new[] { 1f, 1.1f, 1.25f, 1.4f, 1.7f, 2f, 2.3f };
                var names = new[] { "Meadows", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "DeepNorth" };
                int moved = 0;
                for (int i = 0; i < names.Length; i++)
                {
                    var health = Config.Bind("7. Enemy difficulty", names[i] + " health multiplier", curved[i]);
                    if (MatchesAnySet(health.Value, old, i)) { health.Value = curved[i]; moved++; }
                    var boss = Config.Bind("7. Enemy difficulty", names[i] + " boss health multiplier", curved[i]);
                    if (MatchesAnySet(boss.Value, old, i)) boss.Value = curved[i];
                    var damage = Config.Bind("7. Enemy difficulty", names[i] + " damage multiplier", calmed[i]);
                    if (MatchesAnySet(damage.Value, dam, i)) damage.Value = calmed[i];
                }
                if (LevelBaseXp != null) { if (Mathf.Approximately(LevelBaseXp.Value, 100f) || Mathf.Approximately(LevelBaseXp.Value, 35f) || Mathf.Approximately(LevelBaseXp.Value, 17.5f) || Mathf.Approximately(LevelBaseXp.Value, 22.5f)) LevelBaseXp.Value = 20.7f; }
                if (LevelExponent != null) { if (Mathf.Approximately(LevelExponent.Value, 1.5f) || Mathf.Approximately(LevelExponent.Value, 1f)) LevelExponent.Value = 0.9f; }
                if (moved > 0) EnemyDifficulty.RefreshProfile();
                Log.LogInfo("Config: the measured difficulty profile is in - biome ladder " + moved + "/7, and the level curve with it. Hand-set numbers were left alone.");
                ConfigVersion.Value = 15;
            }

            if (ConfigVersion.Value < 16) { if (BiomeXpGrace.Value == 2) BiomeXpGrace.Value = 0; ConfigVersion.Value = 16; }

            // Boss experience follows the boss's own health.
            if (ConfigVersion.Value < 17)
            {
                if (Mathf.Approximately(BossXpMultiplier.Value, 8f))
                {
                    BossXpMultiplier.Value = 1f;
                    Log.LogInfo("Config: \"Boss experience multiplier\" was left at the old default of 8 and is now 1 - experience already follows the boss's own health. Set it back by hand if you want the old one.");
                }
                ConfigVersion.Value = 17;
            }

            var bossXpMigration = Config.Bind("6. Debug", "Boss experience migration schema", 0,
                new ConfigDescription("Internal one-time migration marker.", null,
                    new ConfigurationManagerAttributes { Browsable = false }));
            if (bossXpMigration.Value < 1)
            {
                if (Mathf.Approximately(BossXpMultiplier.Value, 8f))
                {
                    BossXpMultiplier.Value = 1f;
                    Log.LogInfo("Config: inherited boss experience multiplier 8 was replaced with 1. Boss health already determines its experience; later manual changes are preserved.");
                }
                bossXpMigration.Value = 1;
            }

            if (ConfigVersion.Value < 18)
            {
                if (Mathf.Approximately(BuildXp.Value, 3f)) BuildXp.Value = 0f;
                if (Mathf.Approximately(HarvestXpPerHealth.Value, 0.15f)) HarvestXpPerHealth.Value = 0.05f;
                Log.LogInfo("Config: building and harvesting no longer pay twice for the same work - the game already raises a skill for each piece placed and each swing landed.");
                ConfigVersion.Value = 18;
            }

            if (ConfigVersion.Value < 19)
            {
                if (Mathf.Approximately(MovementXpShare.Value, 0f)) MovementXpShare.Value = 0.05f;
                ConfigVersion.Value = 19;
            }

            if (ConfigVersion.Value < 20) { if (PointsPerRune.Value == 1) PointsPerRune.Value = 0; ConfigVersion.Value = 20; }

            if (ConfigVersion.Value < 21) { if (DungeonsPerPoint.Value == 1) DungeonsPerPoint.Value = 2; ConfigVersion.Value = 21; }

            if (ConfigVersion.Value < 22)
            {
                if (DungeonsPerPoint.Value == 2) DungeonsPerPoint.Value = 1;
                if (MaxDungeonsCounted.Value == 100) MaxDungeonsCounted.Value = 50;
                ConfigVersion.Value = 22;
            }
            if (ConfigVersion.Value < 23)
            {
                if (MaxDungeonsCounted.Value == 100) MaxDungeonsCounted.Value = 50;
                ConfigVersion.Value = 23;
            }

            if (ConfigVersion.Value < 24)
            {
                if (PointsPerMonolith.Value == 1) PointsPerMonolith.Value = 2;
                if (MaxMonolithsCounted.Value == 50) MaxMonolithsCounted.Value = 30;
                ConfigVersion.Value = 24;
            }

            if (ConfigVersion.Value < 25)
            {
                if (MonolithSiegeSeconds.Value == 120) MonolithSiegeSeconds.Value = 100;
                ConfigVersion.Value = 25;
            }

            if (ConfigVersion.Value < 26) { if (Mathf.Approximately(LevelExponent.Value, 0.9f)) LevelExponent.Value = 1.2f; ConfigVersion.Value = 26; }

            if (ConfigVersion.Value < 27) { if (Mathf.Approximately(CraftXpMultiplier.Value, 1f)) CraftXpMultiplier.Value = 0.5f; ConfigVersion.Value = 27; }

            if (ConfigVersion.Value < 28) { if (Mathf.Approximately(LevelExponent.Value, 1.2f)) LevelExponent.Value = 0.9f; ConfigVersion.Value = 28; }

            if (ConfigVersion.Value < 29)
            {
                var meadowsHealth = Config.Bind("7. Enemy difficulty", "Meadows boss health multiplier", 1.65f);
                if (Mathf.Approximately(meadowsHealth.Value, 1f) || Mathf.Approximately(meadowsHealth.Value, 1.5f)) meadowsHealth.Value = 1.65f;
                var meadowsDamage = Config.Bind("7. Enemy difficulty", "Meadows boss damage multiplier", 1.025f);
                if (Mathf.Approximately(meadowsDamage.Value, 1f)) meadowsDamage.Value = 1.025f;
                EnemyDifficulty.RefreshProfile();
                ConfigVersion.Value = 29;
            }

            if (ConfigVersion.Value < 30) { if (Mathf.Approximately(DamageNet.LeechCap.Value, 0.1f)) DamageNet.LeechCap.Value = 0.2f; ConfigVersion.Value = 30; }

            if (ConfigVersion.Value < 31)
            {
                if (MonolithCount.Value == 125) MonolithCount.Value = 30;
                if (PointsPerMonolith.Value == 2 && MaxMonolithsCounted.Value == 30)
                {
                    PointsPerMonolith.Value = 5;
                    MaxMonolithsCounted.Value = 12;
                }
                ConfigVersion.Value = 31;
            }

            if (ConfigVersion.Value < 32) { if (Mathf.Approximately(LevelExponent.Value, 0.9f)) LevelExponent.Value = 1.1f; ConfigVersion.Value = 32; }

            if (ConfigVersion.Value < 33)
            {
                if (BossKeys.Value.Replace(" ", "") == "defeated_eikthyr,defeated_gdking,defeated_bonemass,defeated_dragon,defeated_goblinking,defeated_queen,defeated_fader,defeated_frozenking")
                    BossKeys.Value = "defeated_eikthyr,defeated_gdking,defeated_bonemass,defeated_dragon,defeated_goblinking,defeated_queen,defeated_fader,defeated_frozenking,defeated_mistmother,defeated_rungard,defeated_morgrim";
                ConfigVersion.Value = 33;
            }

            if (ConfigVersion.Value < 34)
            {
                var rarityDrops = Loot.LootSystem.DropRateEntry;
                if (rarityDrops != null && !Mathf.Approximately(rarityDrops.Value, 1f))
                    rarityDrops.Value = Mathf.Clamp(rarityDrops.Value / 0.25f, 0f, 4f);
                ConfigVersion.Value = 34;
            }

            if (ConfigVersion.Value < 35) { if (Mathf.Approximately(CraftXpMultiplier.Value, 0.5f)) CraftXpMultiplier.Value = 0.75f; ConfigVersion.Value = 35; }
            MoveOldPointDefaults();
            ServerSync = Cfg("6. Debug", "Server sync", true,
                "The server hands its balance settings to joining players so everyone plays the same tree.");
            DebugCraftPoints = Cfg("6. Debug", "Debug craft points", 0,
                "Craft tree points added for testing, on top of everything earned. Below 0 takes points away.",
                new AcceptableValueRange<int>(-500, 500));
            DebugPoints = Cfg("6. Debug", "Debug points", 0,
                "Extra tree points for testing, on top of everything earned. Raise it and the points appear at once; set it back to 0 and they are taken away again - with the outermost nodes they paid for, so what is left is exactly what the character actually earned. Below 0 takes earned points away the same way.",
                new AcceptableValueRange<int>(-2000, 2000));
            LevelButtons.Bind(Config, "6. Debug", order--);
            order--;
            LevelButtons.BindCraftPanel(Config, "6. Debug", order--);
            DebugButtons = Cfg("6. Debug", "Debug panel", false,
                "Off by default. Turn it on for yourself to get a panel in the tree window that grants points, experience and levels, and resets the tree for free. It is a local setting: it never reaches other players.");
            DiagEveryMinutes = Cfg("6. Debug", "Memory log every N minutes", 0,
                "0 is off. Above zero the mod writes one line to the log every N minutes: memory in use, how many ZDOs and loaded objects the world holds, players online and the size of every list the mod keeps. Turn it on when memory is suspected - on a dedicated server especially, where a graph over hours answers what a guess cannot.",
                new AcceptableValueRange<int>(0, 120));
            DumpAssets = Cfg("6. Debug", "Dump asset list", false,
                "Write the names of the game's sprites, fonts and items to BepInEx/PassiveTree_assets.txt on startup.");

            L.EnsureLoaded();
            Tree.Build();
            Tree.ApplyPower(TreePower.Value);

            TreePower.SettingChanged += (a, b) => { if (!RuntimeSettings.ApplyingBatch) RefreshNumbers(); };
            HudEnabled.SettingChanged += (a, b) => UI.HudWidget.Rebuild();
            TopBarScale.SettingChanged += (a, b) => { UiKit.ForgetBar(); TreeWindow.Rebuild(); };
            DebugPoints.SettingChanged += (a, b) =>
            {
                var p = Progress.Current;
                if (p == null) return;
                p.TrimToBudget();
                p.AfterChange();
                TreeWindow.Instance?.Refresh();
            };
            HudCorner.SettingChanged += (a, b) => UI.HudWidget.Rebuild();
            HudScale.SettingChanged += (a, b) => UI.HudWidget.Rebuild();
            HudOffset.SettingChanged += (a, b) => UI.HudWidget.Rebuild();
            PointsPerLevel.SettingChanged += (a, b) => { if (!RuntimeSettings.ApplyingBatch) Progress.Current?.ApplyBudgetSettings(); };
            MaxLevel.SettingChanged += (a, b) => { if (!RuntimeSettings.ApplyingBatch) Progress.Current?.ApplyBudgetSettings(); };

            harmony = new Harmony(GUID);
            var ran = 0; var failed = 0;
            foreach (var type in typeof(Plugin).Assembly.GetTypes())
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0) continue;
                try { harmony.CreateClassProcessor(type).Patch(); ran++; }
                catch (Exception e) { failed++; Log.LogError($"Patch {type.FullName} failed: {e.Message}"); }
            }
            Gear.Module.Start(gameObject);
            ShippedConfig.Apply();
            WebConfig.Begin();
            TreeValues.Begin();
            TreeRemote.Begin();
            Log.LogInfo($"{NAME} {VERSION} loaded: {Tree.Nodes.Count} nodes, {ran} patched types, {failed} failed");
        }

        public static void RefreshNumbers()
        {
            // Without a built tree there is nothing to rescale: build it instead.
            if (Tree.Nodes.Count == 0 || !Tree.HasBase)
            {
                RebuildTree(migrate: true);
                return;
            }
            Tree.Reapply(TreePower.Value);
            Progress.Current?.AfterChange();
            TreeWindow.NumbersChanged();
            Log.LogInfo($"Tree numbers refreshed: power {TreePower.Value:0.##}, nodes {Tree.Nodes.Count}");
        }

        public static void RebuildTree(bool migrate = true)
        {
            Tree.Nodes.Clear();
            L.EnsureLoaded();
            Tree.Build();
            Tree.ApplyPower(TreePower.Value);
            TreeWindow.Rebuild();
            var p = Progress.Current;
            if (p != null && migrate)
            {
                p.Load();
                Effects.Refresh(Player.m_localPlayer);
            }
            Log.LogInfo($"Tree rebuilt: power {TreePower.Value:0.##}, nodes {Tree.Nodes.Count}");
        }

        // XP a level at a given level, same formula everywhere.
        public static float XpForLevel(int level)
        {
            return Mathf.Round(LevelBaseXp.Value * Mathf.Pow(Mathf.Max(1, level), LevelExponent.Value));
        }

        // One per-frame step, timed on its own; a failure reaches the log once per step.
        private static readonly System.Diagnostics.Stopwatch stepClock = new System.Diagnostics.Stopwatch();

        private static void Step(string what, Action run)
        {
            if (!Perf.On)
            {
                var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                try { run(); }
                catch (Exception e) { if (toldOnce.Add(what)) Log.LogError(what + " failed: " + e); }
                FrameSpikes.Took(what, (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000d / System.Diagnostics.Stopwatch.Frequency);
                return;
            }
            var start = stepClock.IsRunning ? stepClock.Elapsed.TotalMilliseconds : Begin();
            try { run(); }
            catch (Exception e) { if (toldOnce.Add(what)) Log.LogError(what + " failed: " + e); }
            Perf.Took(what, stepClock.Elapsed.TotalMilliseconds - start);
        }

        private static double Begin()
        {
            stepClock.Start();
            return stepClock.Elapsed.TotalMilliseconds;
        }

        private void OnDestroy()
        {
            Gathering.Shutdown();
            WebConfig.Stop();
        }

        private void Update()
        {
            FrameSpikes.Frame();
            Perf.Frame();
            Step("WebConfig.Tick", WebConfig.Tick);
            Step("TreeValues.Tick", TreeValues.Tick);
            Step("TreeRemote.Tick", TreeRemote.Tick);
            Step("Progress.SettleTick", Progress.SettleTick);
            Step("WorldBehind.Tick", WorldBehind.Tick);
            Step("GatherTrace.Tick", GatherTrace.Tick);
            Step("LevitateAnimation.Tick", LevitateAnimation.Tick);
            Step("Registry.Tick", Registry.Tick);
            Step("MemoryWatch.Tick", MemoryWatch.Tick);
            Step("ThornVisuals.Tick", ThornVisuals.Tick);
            Step("RuntimeDiagnostics.Tick", RuntimeDiagnostics.Tick);
            Step("EnergyShield.FrameTick", EnergyShield.FrameTick);

            Step("DeathGuard.Tick", DeathGuard.Tick);
            Step("EnemyDifficulty.Tick", EnemyDifficulty.Tick);
            Step("Dungeons.Tick", Dungeons.Tick);
            Step("MonolithPrefab.ServerTick", MonolithPrefab.ServerTick);
            Step("Gathering.Tick", Gathering.Tick);
            Step("Conditions.Tick", Effects.ConditionsTick);
            Step("AilmentGauges.HostTick", AilmentGauges.HostTick);
            Step("Combat.HostTick", Combat.HostTick);

            if (Player.m_localPlayer == null) return;
            Step("Tracker.Tick", Tracker.Tick);
            Step("Tracks.Tick", Tracks.Tick);
            Step("Oils.Tick", () => Oils.Tick(Player.m_localPlayer));
            Step("SharedXp.Tick", SharedXp.Tick);
            Step("Cartography.Tick", Cartography.Tick);
            Step("AirHarvest.Tick", AirHarvest.Tick);
            Step("BombDrop.Tick", BombDrop.Tick);
            Step("HudWidget.Ensure", UI.HudWidget.Ensure);
            Step("ScentCompass.Ensure", UI.ScentCompass.Ensure);
            Step("Progress.ShowNotice", Progress.ShowNotice);
            Step("TreeWindow.Ensure", TreeWindow.Ensure);
            Step("TreeWindow.BeginBuild", () => TreeWindow.Instance?.BeginBuild());

            if (!TogglePressed()) return;
            // The window key is ignored while any text field has focus.
            if (TreeWindow.TypingInSearch) return;
            if (Chat.instance != null && Chat.instance.HasFocus()) return;
            if (Console.IsVisible()) return;
            if (TextInput.IsVisible()) return;
            if (TypingSomewhere()) return;
            if (SettingsWindow.Capturing) return; // the binding row is waiting for its key
            Step("TreeWindow.Toggle", () =>
            {
                TreeWindow.Ensure();
                TreeWindow.Instance?.Toggle();
            });
        }

        private static bool TogglePressed()
        {
            return Pressed(ToggleKey);
        }

        // One feature key: main key pressed this frame with all of its modifiers held.
        internal static bool Pressed(ConfigEntry<KeyboardShortcut> entry)
        {
            if (entry == null) return false;
            var shortcut = entry.Value;
            if (shortcut.MainKey == KeyCode.None || !Input.GetKeyDown(shortcut.MainKey)) return false;
            foreach (var mod in shortcut.Modifiers)
                if (!Input.GetKey(mod)) return false;
            return true;
        }

        // Feature keys are free when no chat, console, menu or text field takes them.
        internal static bool KeysFree()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible()) return false;
            if (TextInput.IsVisible()) return false;
            if (Menu.IsVisible()) return false;
            if (TreeWindow.TypingInSearch || TypingSomewhere()) return false;
            if (SettingsWindow.Capturing) return false;
            return true;
        }

        private static bool TypingSomewhere()
        {
            var sel = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (sel == null) return false;
            if (!sel.activeInHierarchy) return false;
            var tmp = sel.GetComponent<TMP_InputField>();
            if (tmp != null && tmp.isFocused) return true;
            var legacy = sel.GetComponent<UnityEngine.UI.InputField>();
            return legacy != null && legacy.isFocused;
        }

        internal static bool MatchesAnySet(float have, float[][] sets, int i)
        {
            foreach (var set in sets)
                if (Mathf.Approximately(have, set[i])) return true;
            return false;
        }

        // While the tree window is open, the use button does nothing.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UseButtonHeld))]
        private static class InventoryGui_UseButtonHeld
        {
            private static void Postfix(ref bool __result)
            {
                if (TreeWindow.IsOpen || CraftCategories.Typing) __result = false;
            }
        }

        // The open tree window counts as a menu.
        [HarmonyPatch(typeof(Menu), nameof(Menu.IsVisible))]
        private static class Menu_IsVisible
        {
            private static void Postfix(ref bool __result)
            {
                if (TreeWindow.IsOpen) __result = true;
            }
        }

        [HarmonyPatch(typeof(Menu), nameof(Menu.IsActive))]
        private static class Menu_IsActive
        {
            private static void Postfix(ref bool __result)
            {
                if (TreeWindow.IsOpen) __result = true;
            }
        }

        [HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
        private static class Menu_Update
        {
            private static void Prefix(Menu __instance)
            {
                if (!TreeWindow.EscapeOwned) return;
                if (__instance.m_root != null && __instance.m_root.gameObject.activeSelf) return;
                __instance.m_hiddenFrames = 0;
            }
        }

        // While the tree is open the mouse stays free and visible.
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture))]
        private static class GameCamera_UpdateMouseCapture
        {
            private static bool Prefix()
            {
                if (!TreeWindow.IsOpen) return true;
                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
                return false;
            }
        }
    }
}
