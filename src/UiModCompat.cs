using System.Linq;
using BepInEx.Bootstrap;

namespace PassiveTree
{
    internal static class UiMods
    {
        private static readonly (string guid, string name)[] Known =
        {
            ("uimaker.valheim.ui", "TalmeVik UI"),
            ("augamaker.mods.auga", "Auga"),
        };

        private static bool shown;

        /// <summary>
        /// Keeps the order of Known and checks loaded plugins by GUID, not display name.
        /// </summary>
        public static string[] Installed() =>
            Known.Where(k => Chainloader.PluginInfos.ContainsKey(k.guid)).Select(k => k.name).ToArray();

        /// <summary>
        /// Warns only until Shown() is called, and only if at least one known plugin is loaded or another mod keeps the equipment slots, so
        /// the warning appears once.
        /// </summary>
        public static bool ShouldWarn() => !shown && (Installed().Length > 0 || EquipmentTakenBy != null);

        public static void Shown() => shown = true;

        /// <summary>The mod that keeps its own equipment slots (Gear.Module.Foreign), or null.</summary>
        public static string EquipmentTakenBy => Gear.Module.Foreign;

        /// <summary>Lets the notice show again, for the self-test.</summary>
        internal static void TestReset() => shown = false;
    }
}
