// Stand-in for the host game's namespaces Valheim.UI and Valheim.SettingsGui, which src/ imports (no type of theirs is used).

namespace Valheim.UI
{
    public static class UINamespace { }
}

namespace Valheim.SettingsGui
{
    public static class SettingsGuiNamespace { }
}
