/*
 * Adds a pt_icons console command once, on the terminal's first initialisation, that prints what
 * Check returns for an optional family argument.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

public static partial class IconRegistry
{
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    static class Commands
    {
        static bool listed;

        static void Postfix()
        {
            if (listed) return;
            listed = true;
            new Terminal.ConsoleCommand("pt_icons", "[family] - check the icon registry against the build",
                a => a.Context?.AddString(Check(a.Length > 1 ? a[1] : null)));
        }
    }
}
