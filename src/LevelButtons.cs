using System;
using BepInEx.Configuration;
using UnityEngine;

namespace PassiveTree
{
    // The tree's level controls. They live in the character entry of the config window, where the
    // field next to the Apply button says an exact level. Apply turns a typed character level into
    // real tree work: up adds levels, down takes the points of the lost levels away and takes the
    // outermost nodes off until the rest is paid for.
    public static class LevelButtons
    {
        public static Action<int> ApplyCraftLevel;
        public static ConfigEntry<int> Level;
        public static ConfigEntry<int> CraftLevel; // the own entry below the character level in the same window
        public static ConfigEntry<bool> CraftPanel; // shows the window's debug panel, off by default

        public static void Bind(ConfigFile config, string section, int order)
        {
            Level = config.Bind(section, "Set level", 1,
                new ConfigDescription("Type the character level and press Apply. Raising adds levels; " +
                    "lowering takes the points of the lost levels away and takes the outermost tree nodes " +
                    "off until the rest is paid for. Local: only the loaded character.",
                    new AcceptableValueRange<int>(1, 1000),
                    new ConfigurationManagerAttributes { Order = order, HideDefaultButton = true,
                        CustomDrawer = e => Draw((ConfigEntry<int>)e, SetLevel) }));
            CraftLevel = config.Bind(section, "Set craft level", 1,
                new ConfigDescription("Type the craft tree level and press Apply. Raising adds craft " +
                    "points; lowering takes them away and takes the outermost craft nodes off until the " +
                    "rest is paid for. Local: only the loaded character.",
                    new AcceptableValueRange<int>(1, 1100),
                    new ConfigurationManagerAttributes { Order = order - 1, HideDefaultButton = true,
                        CustomDrawer = e => Draw((ConfigEntry<int>)e, n => ApplyCraftLevel?.Invoke(n)) }));
        }

        public static void BindCraftPanel(ConfigFile config, string section, int order)
        {
            CraftPanel = config.Bind(section, "Craft debug panel", false,
                new ConfigDescription("Shows the craft tree's debug panel: infinite craft points, all " +
                    "area conditions met, close all areas, area tint. Off hides it and turns its switches " +
                    "off. Local: only for you.",
                    null,
                    new ConfigurationManagerAttributes { Order = order }));
            CraftPanel.SettingChanged += (_, __) => UI.TreeWindow.Instance?.Refresh();
        }

        private static void Draw(ConfigEntry<int> entry, Action<int> apply)
        {
            GUILayout.BeginHorizontal();
            // The field is redrawn from the entry every frame, so a typed value that is not a
            // number or is below 1 is dropped at once.
            if (int.TryParse(GUILayout.TextField(entry.Value.ToString(), GUILayout.Width(60)), out var parsed)
                && parsed != entry.Value
                && parsed >= 1)
                entry.Value = parsed;
            if (GUILayout.Button("Apply", GUILayout.ExpandWidth(false)))
            {
                // The value is stored whatever the rights, but only Apply does the tree work, and
                // only when Plugin.DebugAllowed holds.
                if (Plugin.DebugAllowed)
                    apply(entry.Value);
                else
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        L.Id("ui.debug.server-admin-only", "Only the server's admins can change levels here"));
            }
            GUILayout.EndHorizontal();
        }

        // Raising climbs through ordinary experience gains, one level's worth at a time; lowering
        // goes through the give-back route.
        private static void SetLevel(int target)
        {
            var prog = Progress.Current;
            if (prog == null) return;
            // The target is held between 1 and the configured maximum level, and a maximum below 1
            // still allows level 1.
            target = Mathf.Clamp(target, 1, Mathf.Max(1, Plugin.MaxLevel.Value));
            if (target > prog.Level)
            {
                // Capped number of steps, so a level that never moves cannot hang the loop.
                var safety = 0;
                // Each step adds exactly what the next level needs; at most 2000 steps run, so a
                // level above the reach of 2000 steps is not met.
                while (prog.Level < target && safety++ < 2000)
                    prog.AddXp(prog.XpToNext);
            }
            else if (target < prog.Level)
            {
                prog.LowerLevel(target);
                // Lowering goes through LowerLevel and then AfterChange in that order before the
                // window is refreshed.
                prog.AfterChange();
            }
            UI.TreeWindow.Instance?.Refresh();
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Level " + prog.Level);
        }
    }
}
