/*
 * Makes ConfigurationManager's settings window show the values in effect and, for clients, lock
 * those the host controls. Entry pulls the BepInEx entry out of ConfigurationManager's setting
 * wrapper by reflection. Get swaps the shown value for the effective one from TryValue, Set drops
 * writes to locked entries, and Draw disables GUI while a locked row is drawn. Locked applies only
 * to clients and covers the difficulty display, server-owned entries, and debug entries while
 * debug is not allowed.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// ConfigurationManager's own settings grid: read-only for a client where the
// host decides the value, showing the value in effect.
//
// Patched by name, so every patch stays out when ConfigurationManager or the
// member is not there.
public static class ConfigManagerWorldSettings
{
    private static readonly Type EntryType =
        AccessTools.TypeByName("ConfigurationManager.ConfigSettingEntry");

    private static readonly PropertyInfo EntryProperty =
        EntryType == null ? null : AccessTools.Property(EntryType, "Entry");

    /// <summary>
    /// Any object that is not a setting entry gives null, which TryValue and Locked treat as no
    /// override and not locked.
    /// </summary>
    private static BepInEx.Configuration.ConfigEntryBase Entry(object setting) =>
        EntryType != null && EntryType.IsInstanceOfType(setting)
            ? EntryProperty.GetValue(setting) as BepInEx.Configuration.ConfigEntryBase
            : null;

    public static bool TryValue(
        BepInEx.Configuration.ConfigEntryBase entry,
        out object value)
    {
        value = null;
        if (entry == null)
            return false;
        // The difficulty display shows the chosen preset's name; with no preset chosen, the
        // setting's own value is shown.
        if (entry == DifficultyPreset.DisplayChoice)
        {
            if (DifficultyPreset.Chosen == null)
                return false;
            value = DifficultyPreset.ConfigName(DifficultyPreset.Chosen.Value);
            return true;
        }
        return RuntimeSettings.TryEffective(entry, out value);
    }

    public static bool Locked(BepInEx.Configuration.ConfigEntryBase entry, bool client) =>
        client && entry != null &&
        (entry == DifficultyPreset.DisplayChoice || RuntimeSettings.IsServerEntry(entry) ||
            DebugOnly(entry) && !Plugin.DebugAllowed);

    private static bool DebugOnly(BepInEx.Configuration.ConfigEntryBase e) =>
        e == Plugin.DebugPoints || e == Plugin.DebugCraftPoints ||
        e == LevelButtons.Level || e == LevelButtons.CraftLevel || e == LevelButtons.CraftPanel;

    [HarmonyPatch]
    private static class Get
    {
        /// <summary>
        /// Prepare returning false leaves the patch out when the entry type cannot be found.
        /// </summary>
        private static bool Prepare() => EntryType != null;

        private static MethodBase TargetMethod() =>
            AccessTools.Method(EntryType, "Get");

        /// <summary>
        /// Returning false skips the original getter, so the window shows the effective value.
        /// </summary>
        private static bool Prefix(object __instance, ref object __result)
        {
            if (!TryValue(Entry(__instance), out var value))
                return true;
            __result = value;
            return false;
        }
    }

    [HarmonyPatch]
    private static class Set
    {
        private static bool Prepare() => EntryType != null;

        private static MethodBase TargetMethod() =>
            AccessTools.Method(EntryType, "SetValue");

        /// <summary>
        /// Returning false drops the write, so a locked setting keeps its value when edited.
        /// </summary>
        private static bool Prefix(object __instance) =>
            !Locked(Entry(__instance), DifficultyAdmin.IsClient);
    }

    // Greyed out, not refused.
    [HarmonyPatch]
    private static class Draw
    {
        private static Type Manager =>
            AccessTools.TypeByName("ConfigurationManager.Updater") ??
                AccessTools.TypeByName("ConfigurationManager.ConfigurationManager");

        /// <summary>
        /// The patch is skipped unless one of the two manager types has DrawSingleSetting.
        /// </summary>
        private static bool Prepare() =>
            EntryType != null && AccessTools.Method(Manager, "DrawSingleSetting") != null;

        private static MethodBase TargetMethod() =>
            AccessTools.Method(Manager, "DrawSingleSetting");

        private static void Prefix(object __0, out bool __state)
        {
            // The previous GUI.enabled is saved here and restored in Postfix, so rows drawn
            // afterwards are not greyed out.
            __state = GUI.enabled;
            if (Locked(Entry(__0), DifficultyAdmin.IsClient))
                GUI.enabled = false;
        }

        private static void Postfix(bool __state) => GUI.enabled = __state;
    }
}
