using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gear;

// Makes a change of the inventory height visible in the log. Reporting and nothing else.
[HarmonyPatch]
internal static class RowsWatch
{
    /// <summary>
    /// Looked up by name at patch time; nothing in this file refers to the type directly.
    /// </summary>
    private const string Home = "PassiveTree.TradeMechanics";

    private static MethodBase Target() =>
        AccessTools.Method(AccessTools.TypeByName(Home), "TickRows");

    // TypeByName rather than typeof: the type is not present unless the player has it
    private static bool Prepare() => Target() is not null;
    private static MethodBase TargetMethod() => Target();

    /// <summary>
    /// -1 stands for no player or no inventory, so a change to or from that state is also logged.
    /// </summary>
    private static void Prefix(Player p, out int __state) =>
        __state = p?.GetInventory()?.m_height ?? -1;

    private static void Postfix(Player p, int __state)
    {
        var after = p?.GetInventory()?.m_height ?? -1;
        // Logs only when the height differs from before the call.
        if (after != __state)
        {
            Module.Log($"PoV TickRows changed inventory height {__state} -> {after}");
        }
    }
}
