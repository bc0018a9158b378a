/*
 * Holds two on/off settings, one for world encounters and one for the skill gem feature, both
 * defaulting to on under the "1. Balance" section. Bind must run before the entries exist. Until
 * then the public flags read as on, because a null entry counts as enabled. The raw entries are
 * also exposed internally.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class WorldSystems
    {
        public const string Section = "1. Balance";
        static ConfigEntry<bool> encounters, skillGems;
        public static bool EncountersOn { get { return encounters == null || encounters.Value; } }
        public static bool SkillGemsOn { get { return skillGems == null || skillGems.Value; } }
        internal static ConfigEntry<bool> EncountersEntry { get { return encounters; } }
        internal static ConfigEntry<bool> SkillGemsEntry { get { return skillGems; } }
        /// <summary>
        /// Binds each entry through RuntimeSettings.Bind. Calling it again replaces the stored
        /// entries.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            encounters = RuntimeSettings.Bind(config, Section, "World encounters", true, new ConfigDescription("Encounters that appear in the world by themselves: the Great Looking Glass, the blight mist, burial ships, rune monoliths, Sigrid, treasure maps and the rest. Off: no new encounters start; those already in the world are left as they are."));
            skillGems = RuntimeSettings.Bind(config, Section, "Skill gem system", true, new ConfigDescription("Skill gems: the gem board, gem drops, gem skills on weapons. Off: no gems at all, weapons keep only their own vanilla attacks; gems already obtained stay as items and do nothing."));
        }
    }
}
