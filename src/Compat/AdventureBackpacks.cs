using System;
using System.Reflection;
using BepInEx.Bootstrap;

namespace PassiveTree.Compat;

// Asking the Adventure Backpacks mod whether an item is one of its backpacks.
// Everything is looked up by reflection, so without the mod (or with a build
// that lacks its API) the answer is null and the caller goes by its own checks.
internal static class AdventureBackpacks
{
    private const string Guid = "vapok.mods.adventurebackpacks";

    public static bool Installed => Chainloader.PluginInfos.ContainsKey(Guid);

    /// <summary>
    /// tried makes the lookup run once per session; isBackpack stays null when the API is missing.
    /// </summary>
    private static bool tried;
    private static MethodInfo isBackpack;

    /// <summary>
    /// True or false as the mod says; null when the mod is absent or its API cannot be reached.
    /// </summary>
    internal static bool? IsBackpack(ItemDrop.ItemData item)
    {
        if (item == null || !Installed) return null;
        if (!tried)
        {
            tried = true;
            try
            {
                Type api = Chainloader.PluginInfos[Guid].Instance?.GetType().Assembly.GetType("AdventureBackpacks.API.ABAPI");
                isBackpack = api?.GetMethod("IsBackpack", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(ItemDrop.ItemData) }, null);
                if (isBackpack == null || isBackpack.ReturnType != typeof(bool))
                {
                    isBackpack = null;
                    Plugin.Log?.LogInfo("[Compat] Adventure Backpacks: no IsBackpack in its API; backpacks go by name");
                }
            }
            catch (Exception e)
            {
                isBackpack = null;
                Plugin.Log?.LogWarning("[Compat] Adventure Backpacks lookup failed: " + e.Message);
            }
        }
        if (isBackpack == null) return null;
        try
        {
            return (bool)isBackpack.Invoke(null, new object[] { item });
        }
        catch (Exception)
        {
            return null;
        }
    }
}
