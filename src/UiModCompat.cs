using System.Linq;
using BepInEx.Bootstrap;

namespace PassiveTree
{
    internal static class UiModCompat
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
        /// Warns only until Shown() is called, and only if at least one known plugin is loaded, so
        /// the warning appears once.
        /// </summary>
        public static bool ShouldWarn() => !shown && Installed().Length > 0;

        public static void Shown() => shown = true;
    }
}
